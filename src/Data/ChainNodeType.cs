/*
 * Enumerates the two node kinds, Product and Machine, with no other values.
 */
namespace FactoryManager.Data
{
    public enum ChainNodeType
    {
        Product,
        Machine
    }
}
