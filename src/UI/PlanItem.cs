/*
 * One product entry in a plan. BuildUI makes a header row with a rate field and a remove button,
 * runs Recalc, and draws the calculated chain as an indented tree. Recalc asks the calculator for
 * the product's sources and builds the chain from the selected one, leaving Result null when there
 * are no sources or an exception occurs. Typing a valid rate or cycling the source recalculates
 * and then calls the owner's rebuild callback. IncreaseRate and SetRate only update the field and
 * recalculate. Clicking a chain product sends it back to the owner, with its rate or without.
 */
using System;
using FactoryManager.Data;
using Mafi;
using Mafi.Collections;
using Mafi.Core.Products;
using Mafi.Localization;
using Mafi.Unity;
using Mafi.Unity.Ui.Library;
using Mafi.Unity.UiToolkit.Component;
using Mafi.Unity.UiToolkit.Library;
using UnityEngine;

namespace FactoryManager.UI;

internal class PlanItem
{
    private readonly ChainCalculator _calculator;
    private readonly Action _onRemove;
    private readonly Action<ProductProto, double> _onProductClickWithRate;
    private readonly Action<ProductProto> _onProductClickDefault;
    private readonly Action _onRebuild;
    private TextField _rateField;

    private static LocStrFormatted T(string text) => new LocStrFormatted(ModTranslation.Get(text));

    public ProductProto Product { get; }
    public ChainResult Result { get; private set; }
    public Lyst<ProductionSource> AvailableSources { get; private set; }

    /// <summary>
    /// Starts at 60 per minute, which matches the field's placeholder text.
    /// </summary>
    private double _targetRate = 60.0;
    /// <summary>
    /// Index into AvailableSources. Recalc resets it to 0 when the list has shrunk below it.
    /// </summary>
    private int _selectedSourceIndex = 0;

    public PlanItem(ProductProto product, ChainCalculator calculator, Action onRemove,
        Action<ProductProto, double> onProductClickWithRate, Action<ProductProto> onProductClickDefault,
        Action onRebuild)
    {
        Product = product;
        _calculator = calculator;
        _onRemove = onRemove;
        _onProductClickWithRate = onProductClickWithRate;
        _onProductClickDefault = onProductClickDefault;
        _onRebuild = onRebuild;
    }

    public void IncreaseRate(double amount)
    {
        _targetRate += amount;
        // The field shows no decimals, so 62.4 appears as "62" while the stored rate keeps 62.4.
        if (_rateField != null) _rateField.Text(new LocStrFormatted(_targetRate.ToString("F0")));
        Recalc();
    }

    public void SetRate(double rate)
    {
        _targetRate = rate;
        if (_rateField != null) _rateField.Text(new LocStrFormatted(_targetRate.ToString("F0")));
        Recalc();
    }

    public UiComponent BuildUI()
    {
        _rateField = new TextField()
            .Placeholder(new LocStrFormatted("60"))
            .OnValueChanged(OnRateChanged, true)
            .CharLimit(10);
        _rateField.Text(new LocStrFormatted(_targetRate.ToString("F0")));

        var removeBtn = new ButtonIcon(Button.IconOnly, "Assets/Unity/UserInterface/General/Close.svg", null);
        removeBtn.OnClick(() => _onRemove());
        removeBtn.Tooltip(T("Remove from plan"));

        var headerRow = new Row(2.pt());
        headerRow.Add(new Icon(Product).Size(22.px()));
        headerRow.Add(new Label(Product.Strings.Name).FontBold().FlexGrow(1f));
        headerRow.Add(_rateField.Width(60f.px()));
        headerRow.Add(new Label(T("/min")));
        headerRow.Add(removeBtn);

        var section = new Column(2.pt());
        section.Add(headerRow);

        // Recalc must run before rendering, since the chain is drawn from Result and a null Result
        // leaves the chain column empty.
        Recalc();

        var chainCol = new Column(1.pt());
        if (Result != null)
        {
            RenderChain(Result.Root, chainCol, 0);
        }
        section.Add(chainCol);
        section.Add(new HorizontalDivider());

        return section;
    }

    private void OnRateChanged(string text)
    {
        // Text that does not parse, zero and negative numbers are ignored, so the last valid rate
        // stays in use.
        if (double.TryParse(text, out double val) && val > 0)
        {
            _targetRate = val;
            Recalc();
            _onRebuild?.Invoke();
        }
    }

    private void Recalc()
    {
        try
        {
            AvailableSources = _calculator.GetAvailableSources(Product);
            if (AvailableSources == null || AvailableSources.Count == 0)
            {
                Result = null;
                return;
            }

            if (_selectedSourceIndex >= AvailableSources.Count)
                _selectedSourceIndex = 0;

            var source = AvailableSources[_selectedSourceIndex];
            // The chosen source is passed as the preferred source, so it decides only how the root
            // product is made.
            Result = _calculator.Calculate(Product, _targetRate, source);
        }
        catch (Exception ex)
        {
            // A failed calculation is logged and shown as an empty chain instead of breaking the
            // plan UI.
            Log.Warning($"[FactoryManager] Calc error: {ex.Message}");
            Result = null;
        }
    }

    public void CycleSource()
    {
        if (AvailableSources == null || AvailableSources.Count <= 1) return;
        // Wraps around: with 3 sources, index 2 goes back to 0. Nothing happens when there are
        // fewer than 2 sources.
        _selectedSourceIndex = (_selectedSourceIndex + 1) % AvailableSources.Count;
        Recalc();
        _onRebuild?.Invoke();
    }

    private void RenderChain(ChainNode node, Column parent, int depth)
    {
        // Only product nodes are drawn. Machine data comes from each node's ProductionMethods, not
        // from separate nodes.
        if (node.NodeType != ChainNodeType.Product || node.Product == null) return;

        var row = new Row(2.pt()).AlignItemsCenterMiddle();
        // Each depth step indents by 18 px. Children are drawn at depth + 2, so each tree level
        // sits 36 px further right.
        row.MarginLeft((depth * 18).px());
        row.Add(new Icon(node.Product).Size(18.px()));

        var textBtn = new ButtonIconText(Button.General, node.Product, node.Product.Strings.Name);
        // The rate is copied to a local so the click handler and tooltip keep the rate shown when
        // this row was built.
        double capturedRate = node.TargetRatePerMinute;
        textBtn.OnClick(() => _onProductClickWithRate(node.Product, capturedRate));
        textBtn.Tooltip(new LocStrFormatted(ModTranslation.GetFmt("Click to add as sub-plan ({0}/min)", capturedRate.ToString("F1"))));
        row.Add(textBtn.FlexGrow(1f));

        row.Add(new Label(new LocStrFormatted($" {node.TargetRatePerMinute:F1}/m")));
        parent.Add(row);

        // A product with no production methods is shown as a raw material. This also covers
        // products cut off by the cycle check or the depth limit.
        if (node.ProductionMethods.Count == 0)
        {
            var rawRow = new Row(2.pt());
            rawRow.MarginLeft((depth * 18 + 20).px());
            rawRow.Add(new Label(T("Raw material (mined/collected)")));
            parent.Add(rawRow);
            return;
        }

        foreach (var method in node.ProductionMethods)
        {
            var machRow = new Row(2.pt()).AlignItemsCenterMiddle();
            machRow.MarginLeft((depth * 18 + 14).px());
            machRow.Add(new Icon(method.Machine).Size(22.px()));

            string name = method.Machine.Strings.Name.ToString();
            // The source counter and cycle button refer to the root product's sources, so they
            // appear on the root's machine rows only.
            if (depth == 0 && AvailableSources != null && AvailableSources.Count > 1)
            {
                name += $" [{_selectedSourceIndex + 1}/{AvailableSources.Count}]";
                var cycleBtn = new ButtonIcon(Button.IconOnly, "Assets/Unity/UserInterface/General/ArrowDown.svg", null);
                cycleBtn.OnClick(() => CycleSource());
                cycleBtn.Tooltip(T("Switch production method"));
                cycleBtn.IconSize(16.px(), 16.px());
                machRow.Add(cycleBtn);
            }
            machRow.Add(new Label(new LocStrFormatted(name)).FlexGrow(1f));

            machRow.Add(new Label(new LocStrFormatted($" x{method.MachineCount}")));
            parent.Add(machRow);

            try
            {
                var recipe = method.Binding.ToRecipeForUi();
                var recipeUi = new StaticRecipeUi(recipe,
                    _ => _onProductClickDefault(node.Product),
                    true, null, true);
                recipeUi.AlignRecipeToCenter();
                var recipeRow = new Row(2.pt());
                recipeRow.MarginLeft((depth * 18 + 28).px());
                recipeRow.Add(recipeUi);
                parent.Add(recipeRow);
            }
            catch (Exception ex)
            {
                // If the recipe view cannot be built, a plain label with the recipe id takes its
                // place at the same indent.
                var fallback = new Row(2.pt());
                fallback.MarginLeft((depth * 18 + 28).px());
                fallback.Add(new Label(new LocStrFormatted("[Recipe: " + method.Binding.Recipe.Id.Value + "]")));
                parent.Add(fallback);
                Log.Warning($"[FactoryManager] Recipe UI error: {ex.Message}");
            }

            var infoRow = new Row(2.pt());
            infoRow.MarginLeft((depth * 18 + 28).px());
            // Power per machine, not multiplied by the machine count. Zero power is shown as a
            // literal "0 W".
            string power = method.Machine.ConsumedPowerPerTick.IsNotZero ? method.Machine.ConsumedPowerPerTick.Format().ToString() : "0 W";
            infoRow.Add(new Label(new LocStrFormatted($"{power} | {method.Machine.Costs.Workers} workers")));
            parent.Add(infoRow);
        }

        // The children are rendered once, after all of the node's production methods.
        foreach (var child in node.Children)
            RenderChain(child, parent, depth + 2);
    }
}
