// Working replacement for NPinyin.Core (GetInitials only), which the package registry does not
// serve. The common characters (GB2312 level 1) are ordered by pinyin, so the GB2312 code of a
// character tells its initial: each letter begins where the one before ends.
using System.Text;

namespace NPinyin
{
    public static class Pinyin
    {
        private static readonly Encoding s_gb2312;

        // First GB2312 code of each initial; level 1 ends before 0xD7FA. No pinyin starts with i, u or v.
        private static readonly int[] s_starts =
        {
            0xB0A1, 0xB0C5, 0xB2C1, 0xB4EE, 0xB6EA, 0xB7A2, 0xB8C1, 0xB9FE, 0xBBF7, 0xBFA6, 0xC0AC, 0xC2E8,
            0xC4C3, 0xC5B6, 0xC5BE, 0xC6DA, 0xC8BB, 0xC8F6, 0xCBFA, 0xCDDA, 0xCEF4, 0xD1B9, 0xD4D1, 0xD7FA,
        };
        private const string Initials = "ABCDEFGHJKLMNOPQRSTWXYZ";

        static Pinyin()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            s_gb2312 = Encoding.GetEncoding("GB2312");
        }

        /// <summary>The initial letter of each common Chinese character's pinyin; other characters are kept.</summary>
        public static string GetInitials(string text)
        {
            var sb = new StringBuilder(text.Length);
            foreach (var c in text)
            {
                var bytes = c >= 0x80 ? s_gb2312.GetBytes(c.ToString()) : null;
                var code = bytes?.Length == 2 ? bytes[0] << 8 | bytes[1] : 0;
                var i = s_starts.Length - 1;
                while (i >= 0 && code < s_starts[i]) i--;
                sb.Append(i >= 0 && i < Initials.Length ? Initials[i] : c);
            }
            return sb.ToString();
        }
    }
}
