// Stand-in for the game's UI toolkit (Mafi.Unity.*): components keep their children, text and
// callbacks, and the host can click, type and print a component tree as indented text, which is
// this stand-in's screen. Layout and style calls do nothing: there is no renderer.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Mafi.Collections;
using Mafi.Core;
using Mafi.Core.Factory.Recipes;
using Mafi.Core.Products;
using Mafi.Localization;
using Mafi.Unity.UiToolkit;
using Mafi.Unity.UiToolkit.Component;
using Mafi.Unity.UiToolkit.Library;

namespace Mafi.Unity
{
    public class UiRoot
    {
        private readonly Lyst<object> _dependencies = new Lyst<object>();
        public void AddDependency(object dependency) => _dependencies.Add(dependency);
    }
}

namespace Mafi.Unity.InputControl
{
    [GlobalDependency(RegistrationMode.AsSelf)]
    public class ControllerContext
    {
        public UiRoot UiRoot { get; }
        public DependencyResolver Resolver { get; }

        public ControllerContext(UiRoot uiRoot, DependencyResolver resolver)
        {
            UiRoot = uiRoot;
            Resolver = resolver;
        }
    }

    /// <summary>Builds its window through the resolver on first activation.</summary>
    public class WindowController<T> where T : Window
    {
        private readonly ControllerContext _context;
        public T Window { get; private set; }
        public bool IsActive => Window != null && Window.IsOpen;

        public WindowController(ControllerContext context) { _context = context; }

        public void ActivateSelf()
        {
            Window ??= _context.Resolver.Resolve<T>();
            Window.Show();
        }

        public void DeactivateSelf() => Window?.Close();
    }
}

namespace Mafi.Unity.UiToolkit
{
    public static class Cls
    {
        public const string listGroup = "listGroup";
    }

    public class Window : Panel
    {
        protected static readonly Px WINDOW_GAP = 8.px();
        public bool IsOpen { get; private set; }

        public Window(LocStrFormatted title, bool closable) { Title(title); }

        public void Title(LocStrFormatted title) => Display = "== " + title + " ==";
        public void WindowSize(Px width, Px height) { }
        public void EnablePinning() { }
        public void Show() => IsOpen = true;
        public void Close() => IsOpen = false;
    }
}

namespace Mafi.Unity.UiToolkit.Component
{
    public readonly struct Px
    {
        public readonly float Value;
        public Px(float value) { Value = value; }
    }

    public class UiComponent
    {
        public Lyst<UiComponent> Children { get; } = new Lyst<UiComponent>();
        /// <summary>What the component shows itself; empty for plain containers.</summary>
        public string Display { get; protected set; } = "";
        /// <summary>The print indents by it, so a tree drawn with margins shows as one.</summary>
        public float MarginLeftPx { get; set; }

        public UiComponent Add(params UiComponent[] children)
        {
            Children.AddRange(children);
            return this;
        }

        public void Clear() => Children.Clear();

        public IEnumerable<UiComponent> All() => new[] { this }.Concat(Children.SelectMany(c => c.All()));

        /// <summary>One line a component; a row of leaves is one line.</summary>
        public string Print()
        {
            var sb = new StringBuilder();
            Print(sb, 0);
            return sb.ToString();
        }

        private void Print(StringBuilder sb, int indent)
        {
            indent += (int)MarginLeftPx / 7;
            var text = Display;
            var inline = this is Row && Children.Count > 0 && Children.All(c => c.Children.Count == 0);
            if (inline) text = string.Join(" ", Children.Select(c => c.Display).Where(t => t != ""));
            if (text != "") sb.Append(' ', indent).AppendLine(text);
            if (inline) return;
            foreach (var child in Children)
                child.Print(sb, text != "" ? indent + 2 : indent);
        }
    }

    /// <summary>Sizes and layout and style calls: no renderer, so they hand the component back, the margin kept.</summary>
    public static class UiExtensions
    {
        public static Px px(this int value) => new Px(value);
        public static Px px(this float value) => new Px(value);
        public static Px pt(this int value) => new Px(value);
        public static Px Percent(this int value) => new Px(value);

        public static T Add<T>(this T c, Action<T> build) where T : UiComponent { build(c); return c; }
        public static T Fill<T>(this T c) where T : UiComponent => c;
        public static T AlignItemsStretch<T>(this T c) where T : UiComponent => c;
        public static T AlignItemsCenterMiddle<T>(this T c) where T : UiComponent => c;
        public static T Wrap<T>(this T c) where T : UiComponent => c;
        public static T FontBold<T>(this T c) where T : UiComponent => c;
        public static T TextCenterMiddle<T>(this T c) where T : UiComponent => c;
        public static T ScrollerAlwaysVisible<T>(this T c) where T : UiComponent => c;
        public static T AlignRecipeToCenter<T>(this T c) where T : UiComponent => c;
        public static T Class<T>(this T c, string name) where T : UiComponent => c;
        public static T FlexGrow<T>(this T c, float grow) where T : UiComponent => c;
        public static T Width<T>(this T c, Px width) where T : UiComponent => c;
        public static T Size<T>(this T c, Px size) where T : UiComponent => c;
        public static T MarginLeft<T>(this T c, Px margin) where T : UiComponent { c.MarginLeftPx = margin.Value; return c; }
        public static T PaddingLeftRight<T>(this T c, Px padding) where T : UiComponent => c;
        public static T IconSize<T>(this T c, Px width, Px height) where T : UiComponent => c;
        public static T Tooltip<T>(this T c, LocStrFormatted text) where T : UiComponent => c;
    }
}

namespace Mafi.Unity.UiToolkit.Library
{
    public enum Button { General, IconOnly }

    public class Row : UiComponent
    {
        public Row() { }
        public Row(Px gap) { }
    }

    public class Column : UiComponent
    {
        public Column() { }
        public Column(Px gap) { }
    }

    public class ScrollColumn : Column { }

    public class HorizontalDivider : UiComponent { }

    /// <summary>A panel's body is the panel itself.</summary>
    public class Panel : Column
    {
        public UiComponent Body => this;
        public Panel BodyAdd(params UiComponent[] children) { Add(children); return this; }
    }

    public class PanelWithHeader : Panel
    {
        public PanelWithHeader() { }
        public PanelWithHeader(LocStrFormatted title) { Display = "# " + title; }
    }

    public class PanelSubHeader : Panel { }

    public class PanelFooterRow : Panel { }

    public class Label : UiComponent
    {
        public Label(LocStrFormatted text) { Display = text.ToString(); }
    }

    public class Icon : UiComponent
    {
        public Icon(Proto proto, bool clickable = false, bool tooltip = false) { Display = "{" + proto.Id.Value + "}"; }
    }

    public class ClickableComponent : UiComponent
    {
        private Action _onClick;
        public void OnClick(Action onClick) => _onClick = onClick;
        /// <summary>The host's click.</summary>
        public void Click() => _onClick?.Invoke();
    }

    public class ButtonIconText : ClickableComponent
    {
        public ButtonIconText(Button style, Proto icon, LocStrFormatted text) { Display = "[" + text + "]"; }
    }

    public class ButtonIcon : ClickableComponent
    {
        public ButtonIcon(Button style, string iconPath, Action onClick)
        {
            Display = "[" + Path.GetFileNameWithoutExtension(iconPath) + "]";
            OnClick(onClick);
        }
    }

    public class TextField : UiComponent
    {
        private Action<string> _onValueChanged;
        private Action _onEscape;
        private string _placeholder = "";
        private string _value = "";

        public TextField() { Show(); }

        public TextField Placeholder(LocStrFormatted text) { _placeholder = text.ToString(); return Show(); }
        public TextField OnValueChanged(Action<string> onChanged, bool delayed) { _onValueChanged = onChanged; return this; }
        public TextField OnEscape(Action onEscape) { _onEscape = onEscape; return this; }
        public TextField ClearFocusOnEscape() => this;
        public TextField CharLimit(int limit) => this;
        public TextField AddClearButton() => this;

        /// <summary>Sets the value as code does, with no value-changed callback.</summary>
        public TextField Text(LocStrFormatted value) { _value = value.ToString(); return Show(); }

        /// <summary>The host's typing: the value changes and the callback runs.</summary>
        public void Type(string value)
        {
            Text(new LocStrFormatted(value));
            _onValueChanged?.Invoke(value);
        }

        /// <summary>The host's Escape key while the field has focus.</summary>
        public void PressEscape() => _onEscape?.Invoke();

        private TextField Show()
        {
            Display = "<" + (_value != "" ? _value : _placeholder) + ">";
            return this;
        }
    }
}

namespace Mafi.Unity.Ui.Library
{
    /// <summary>A recipe as a row of its product buttons; a click hands the product to the callback.</summary>
    public class StaticRecipeUi : Row
    {
        public StaticRecipeUi(RecipeProto recipe, Action<ProductProto> onProductClick, bool showDuration,
            object highlighted, bool compact)
        {
            AddProducts(recipe.AllUserVisibleInputs, onProductClick);
            Add(new Label(new LocStrFormatted("->")));
            AddProducts(recipe.AllUserVisibleOutputs, onProductClick);
        }

        private void AddProducts(Lyst<ProductQuantity> products, Action<ProductProto> onProductClick)
        {
            foreach (var p in products)
            {
                var button = new ButtonIconText(Button.General, p.Product,
                    new LocStrFormatted($"{p.Quantity.Value} {p.Product.Strings.Name}"));
                button.OnClick(() => onProductClick(p.Product));
                Add(button);
            }
        }
    }
}
