/*
 * Builds the Factory Manager window in two columns. The left column lists producible products,
 * filtered by a search box. The right column shows one block per planned product above a summary
 * footer. Clicking a product calls AddToPlan, which either raises an existing item's rate or
 * appends a new PlanItem wired with callbacks back into this window; then the right column is
 * rebuilt from _planItems. The nested Controller is built by dependency injection and registers
 * itself on the UI root. It also exposes a static Instance so the keybind poller can toggle the
 * window. The footer sums every item's Result summary across the whole plan.
 */
using System;
using System.Linq;
using Mafi;
using Mafi.Unity.UiToolkit;
using Mafi.Unity.UiToolkit.Library;
using Mafi.Unity.UiToolkit.Component;
using Mafi.Core.Products;
using Mafi.Core.Factory.Machines;
using Mafi.Collections;
using Mafi.Localization;
using Mafi.Unity.InputControl;
using FactoryManager.Data;
using TextField = Mafi.Unity.UiToolkit.Library.TextField;

namespace FactoryManager.UI
{
    [GlobalDependency(RegistrationMode.AsSelf)]
    public class FactoryManagerWindow : Window
    {
        // ── 字符串包装 ──
        private static LocStrFormatted T(string text)
        {
            // Looks the English key up through ModTranslation and wraps the result for UI labels;
            // T1 does the same with one formatted argument.
            return new LocStrFormatted(ModTranslation.Get(text));
        }

        private static LocStrFormatted T1(string template, string arg)
        {
            return new LocStrFormatted(ModTranslation.GetFmt(template, arg));
        }

        // ── Controller ──
        [GlobalDependency(RegistrationMode.AsSelf)]
        public class Controller : WindowController<FactoryManagerWindow>
        {
            /// <summary>
            /// Set by the constructor; 'new' hides an inherited member named Instance, and the
            /// keybind poller reads this one.
            /// </summary>
            public new static Controller Instance { get; private set; }

            public Controller(ControllerContext context, ProductDatabase productDb, ChainCalculator calculator)
                : base(context)
            {
                productDb.Load();
                context.UiRoot.AddDependency(this);
                // Publishing the instance lets the Ctrl+F poller reach the controller without
                // holding a dependency reference.
                Instance = this;
            }

            /// <summary>公开的切换窗口方法，供 Keybind Poller 调用。</summary>
            public void ToggleWindow()
            {
                // IsActive decides the direction, so repeated Ctrl+F presses alternate between
                // opening and closing.
                if (IsActive) DeactivateSelf();
                else ActivateSelf();
            }
        }

        // ── 窗口实现 ──
        private readonly ProductDatabase _productDb;
        private readonly ChainCalculator _calculator;
        private readonly TextField _searchBox;
        private readonly ScrollColumn _entriesList;
        private readonly PanelWithHeader _contentPanel;
        private readonly ScrollColumn _contentColumn;
        private readonly PanelFooterRow _summaryFooter;
        /// <summary>
        /// Holds plan entries in insertion order. AddToPlan merges duplicates, so each product
        /// appears at most once, and the right column is always rebuilt from this list.
        /// </summary>
        private readonly Lyst<PlanItem> _planItems = new Lyst<PlanItem>();

        public FactoryManagerWindow(ProductDatabase productDb, ChainCalculator calculator) : base(T("Factory Manager"), true)
        {
            _productDb = productDb;
            _calculator = calculator;

            Title(T("Factory Manager"));
            WindowSize(1160.px(), 80.Percent());
            EnablePinning();

            // 根 Row：左右两栏
            var rootRow = new Row(WINDOW_GAP).Add((Row c) =>
                c.Fill().AlignItemsStretch());

            // == 左侧：可选产品栏 ==
            var leftPanel = new PanelWithHeader(T("Products")).Width(25.Percent());
            // Each text change re-filters the product list through OnSearch. Escape runs Close,
            // and input is capped at 30 characters.
            _searchBox = new TextField()
                .ClearFocusOnEscape()
                .OnValueChanged(OnSearch, false)
                .Placeholder(T("Search products..."))
                .OnEscape(() => Close())
                .CharLimit(30)
                .AddClearButton();

            _entriesList = new ScrollColumn().Add((ScrollColumn c) =>
                c.ScrollerAlwaysVisible());

            leftPanel.BodyAdd(
                new PanelSubHeader().BodyAdd(_searchBox),
                _entriesList.Fill().Class(Cls.listGroup)
            );

            rootRow.Add(leftPanel);

            // == 右侧：生产链内容栏 ==
            _contentPanel = new PanelWithHeader().Width(75.Percent());
            _contentColumn = (ScrollColumn)new ScrollColumn()
                .ScrollerAlwaysVisible()
                .PaddingLeftRight(1.pt())
                .Fill();
            _summaryFooter = new PanelFooterRow();
            _contentPanel.BodyAdd(_contentColumn, _summaryFooter);

            rootRow.Add(_contentPanel);
            Body.Add(rootRow);

            // 加载产品数据库并显示产品列表
            _productDb.Load();
            // An empty filter lists every product that passes the other checks in
            // RebuildEntriesList.
            RebuildEntriesList("");

            // 初始提示
            _contentColumn.Add(new Label(T("Click a product on the left to add to plan")));
            // RebuildPlanUI restores this same placeholder pair whenever the plan becomes empty.
            _summaryFooter.Body.Add(new Label(T("No items in plan")));
        }

        private void OnSearch(string text)
        {
            RebuildEntriesList(text);
        }

        private void RebuildEntriesList(string filter)
        {
            // The list is rebuilt from scratch on every change, so the database is sorted and
            // scanned again each time.
            _entriesList.Clear();

            bool hasFilter = !string.IsNullOrWhiteSpace(filter);
            // Matching is case-insensitive: the filter and each candidate's name and id are
            // lowercased, so a filter of "Iron" is compared as "iron".
            string filterLower = filter?.ToLowerInvariant() ?? "";

            int shown = 0;
            // Sorting by display name keeps the order the same between searches.
            foreach (var product in _productDb.AllActiveProducts.OrderBy(p => p.Strings.Name.ToString()))
            {
                // Virtual products are skipped, and so are products for which GetSources returns
                // null or an empty collection.
                if (product.Type.Matches(VirtualProductProto.ProductType))
                    continue;

                var sources = _productDb.GetSources(product);
                if (sources == null || sources.Count == 0)
                    continue;

                if (hasFilter)
                {
                    var name = product.Strings.Name.ToString().ToLowerInvariant();
                    var id = product.Id.Value.ToLowerInvariant();

                    // A product stays when the filter is a substring of its id, its name, or the
                    // pinyin initials of its lowercased name; the pinyin test returns false when
                    // the NPinyin library cannot be loaded.
                    if (!id.Contains(filterLower) && !name.Contains(filterLower)
                        && !Utils.PinyinHelper.MatchesPinyinInitials(name, filterLower))
                        continue;
                }

                var btn = new ButtonIconText(
                    Button.General,
                    product,
                    product.Strings.Name);
                // The lambda captures this iteration's product, so each button adds its own
                // product without an explicit rate.
                btn.OnClick(() => AddToPlan(product));
                _entriesList.Add(btn);
                shown++;
            }

            // shown counts the buttons added, so a filter that matches nothing, or an empty
            // database, shows a single placeholder label.
            if (shown == 0)
            {
                _entriesList.Add(new Label(T("No products found"))
                    .TextCenterMiddle());
            }
        }

        public void AddToPlan(ProductProto product, double? rate = null)
        {
            // With a rate, an existing or new item is set to exactly that value. Without one, an
            // existing item grows by 60, while a new item is left at whatever rate PlanItem starts
            // with. For example, clicking an already planned product raises its rate by 60, but a
            // callback passing 30 sets it to 30.
            double defaultRate = rate ?? 60.0;

            // 检查是否已在计划中
            for (int i = 0; i < _planItems.Count; i++)
            {
                if (_planItems[i].Product == product)
                {
                    if (rate.HasValue)
                        _planItems[i].SetRate(defaultRate);
                    else
                        _planItems[i].IncreaseRate(60.0);

                    RebuildPlanUI();
                    return;
                }
            }

            // The PlanItem receives four callbacks into this window: remove itself, add a product
            // at a given rate, add a product with no rate, and request a rebuild. Actions inside
            // one item can therefore add products or remove the item.
            _planItems.Add(new PlanItem(
                product,
                _calculator,
                () => RemoveFromPlan(product),
                (p, r) => AddToPlan(p, r),
                (p) => AddToPlan(p),
                () => RebuildPlanUI()
            ));

            if (rate.HasValue)
            {
                // The new item was just appended, so it sits at index Count - 1.
                _planItems[_planItems.Count - 1].SetRate(defaultRate);
            }

            RebuildPlanUI();
        }

        private void RemoveFromPlan(ProductProto product)
        {
            // Products are unique in the plan, so stopping at the first match removes the only
            // entry; an unknown product removes nothing but still triggers a rebuild.
            for (int i = 0; i < _planItems.Count; i++)
            {
                if (_planItems[i].Product == product)
                {
                    _planItems.RemoveAt(i);
                    break;
                }
            }
            RebuildPlanUI();
        }

        private void RebuildPlanUI()
        {
            // Both areas are cleared first because every item block and the footer are regenerated
            // from _planItems on each call.
            _contentColumn.Clear();
            _summaryFooter.Body.Clear();

            if (_planItems.Count == 0)
            {
                _contentColumn.Add(new Label(T("Click a product on the left to add to plan")));
                _summaryFooter.Body.Add(new Label(T("No items in plan")));
                return;
            }

            foreach (var item in _planItems)
            {
                // BuildUI is called for every item on each rebuild, in plan order.
                _contentColumn.Add(item.BuildUI());
            }

            RenderSummary();
        }

        private void RenderSummary()
        {
            var footer = _summaryFooter.Body;

            if (_planItems.Count == 0)
            {
                footer.Add(new Label(T("No items in plan")));
                return;
            }

            // Items whose Result is null are skipped. Per-product input and output rates are
            // summed across items, so two items using the same input at 12.5 and 7.5 show one
            // combined 20.0.
            int totalMachines = 0;
            Electricity totalPower = Electricity.Zero;
            int totalWorkers = 0;
            double totalMaintenance = 0;
            var allInputs = new Dict<ProductProto, double>();
            var allOutputs = new Dict<ProductProto, double>();

            for (int p = 0; p < _planItems.Count; p++)
            {
                var result = _planItems[p].Result;
                if (result == null) continue;
                var s = result.Summary;
                totalMachines += s.TotalMachines;
                totalPower += s.TotalPowerPerTick;
                totalWorkers += s.TotalWorkers;
                totalMaintenance += s.TotalMaintenancePerMonth;
                foreach (var kvp in s.TotalInputs)
                    allInputs[kvp.Key] = allInputs.TryGetValue(kvp.Key, out var v) ? v + kvp.Value : kvp.Value;
                foreach (var kvp in s.TotalOutputs)
                    allOutputs[kvp.Key] = allOutputs.TryGetValue(kvp.Key, out var v) ? v + kvp.Value : kvp.Value;
            }

            // === 总览：统一换行区 ===
            var overviewFlow = new Row(4.pt()).Wrap();
            overviewFlow.Add(new Label(T1("Machines: {0}", totalMachines.ToString())).FontBold());
            // Power and maintenance appear only when nonzero, each preceded by a spacer label,
            // while machines and workers always appear.
            if (totalPower.IsNotZero)
            {
                overviewFlow.Add(new Label(new LocStrFormatted("  ")));
                overviewFlow.Add(new Label(T1("Power: {0}", totalPower.Format().ToString())).FontBold());
            }
            overviewFlow.Add(new Label(new LocStrFormatted("  ")));
            overviewFlow.Add(new Label(T1("Workers: {0}", totalWorkers.ToString())).FontBold());
            if (totalMaintenance > 0)
            {
                overviewFlow.Add(new Label(new LocStrFormatted("  ")));
                overviewFlow.Add(new Label(T1("Maintenance: {0:F1}/m", totalMaintenance.ToString("F1"))).FontBold());
            }
            footer.Add(overviewFlow);

            // === 所需机器数量：图标 + 数量 ===
            if (totalMachines > 0)
            {
                var machinesFlow = new Row(4.pt()).Wrap();
                // Machine icons are listed per item and not merged, so a machine type used by two
                // items appears twice with separate counts.
                for (int p = 0; p < _planItems.Count; p++)
                {
                    var result = _planItems[p].Result;
                    if (result == null) continue;
                    foreach (var kvp in result.Summary.MachineCounts)
                    {
                        machinesFlow.Add(new Icon(kvp.Key, false, false).Size(18.px()));
                        machinesFlow.Add(new Label(new LocStrFormatted($"x{kvp.Value} ")));
                    }
                }
                footer.Add(machinesFlow);
            }

            // === 原材料需求：图标 + 数量 ===
            if (allInputs.Count > 0)
            {
                var rawFlow = new Row(2.pt()).Wrap();
                rawFlow.Add(new Label(T("Raw inputs:")).FontBold());
                foreach (var kvp in allInputs)
                {
                    rawFlow.Add(new Icon(kvp.Key, false, false).Size(18.px()));
                    // Each amount is shown with one decimal place followed by "/m".
                    rawFlow.Add(new Label(new LocStrFormatted($" {kvp.Value:F1}/m ")));
                }
                footer.Add(rawFlow);
            }

            // === 输出（副产品/支链）：图标 + 数量 ===
            if (allOutputs.Count > 0)
            {
                var outFlow = new Row(2.pt()).Wrap();
                outFlow.Add(new Label(T("Outputs:")).FontBold());
                foreach (var kvp in allOutputs)
                {
                    outFlow.Add(new Icon(kvp.Key, false, false).Size(18.px()));
                    outFlow.Add(new Label(new LocStrFormatted($" {kvp.Value:F1}/m ")));
                }
                footer.Add(outFlow);
            }
        }
    }
}
