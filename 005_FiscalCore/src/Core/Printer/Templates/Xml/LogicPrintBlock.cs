/*
 * Builds a tree of print blocks from XML-like markup and later flattens it, using a data
 * dictionary, into print rows. Parse(string) turns line-break tags into newlines and ensures a
 * single root element. Parse(XElement) then reads the font, alignment and condition attributes and
 * creates one child per element, passing its own font size and alignment down. Childless elements
 * become rows through PrintRow.Parse. ProcessRows checks the conditions and returns null to omit a
 * block; otherwise ProcessRowsInternal recurses into the children or expands the leaf rows against
 * the data.
 */
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Commons.Utils;
using FiscalCore.Core.Printer.Templates.Blocks;

namespace FiscalCore.Core.Printer.Templates.Xml;

/// <summary>
/// Логический блок печати с древовидной структурой
/// </summary>
public class LogicPrintBlock : IDisposable
{
    /// <summary>
    /// These patterns match forms such as &lt;br&gt;, &lt;br/&gt; and &lt;BR /&gt; (and the same
    /// for np). Both are replaced by newlines before XML parsing, so the markup need not close
    /// them.
    /// </summary>
    private static readonly Regex brRegex = new("<br\\s*/?>", RegexOptions.Compiled | RegexOptions.IgnoreCase);
    private static readonly Regex npRegex = new("<np\\s*/?>", RegexOptions.Compiled | RegexOptions.IgnoreCase);

    public int Align { get; set; } = 0;
    public int FontSize { get; set; } = 0;

    public List<PrintRow> Rows { get; set; } = new();
    public List<LogicPrintBlock> Children { get; } = new();
    public virtual IDictionary<string, object?> Data { get; } = new Dictionary<string, object?>();
    public LogicPrintBlock? Parent { get; set; }
    protected string? Content { get; set; }
    public virtual bool CanHaveChildren => true;
    public string? IfValue { get; set; }
    public string? IfAnyValue { get; set; }
    public string? IfNoneValue { get; set; }

    public void Parse(string data, LogicPrintBlock? prevElement)
    {
        data = brRegex.Replace(data, "\n");
        data = npRegex.Replace(data, "\n");
        // Wrapping the text in a doc element gives text with several top-level elements, or plain
        // text, the single root that XElement.Parse requires.
        if (data.IndexOf("<doc", StringComparison.InvariantCulture) < 0)
        {
            data = "<doc>" + data + "</doc>";
        }

        Parse(XElement.Parse(data), prevElement);
    }

    public virtual void Parse(XElement element, LogicPrintBlock? prevElement)
    {
        // An absent attribute keeps the value that the parent assigned before calling Parse, which
        // is how font size and alignment are inherited.
        FontSize = element.Attribute("fontSize")?.Value is { } att ? Helper.parseInt(att) : FontSize;
        Align = element.Attribute("align")?.Value is { } align ? Helper.parseInt(align) : Align;
        // The condition attributes are always overwritten, and an absent one becomes null, so
        // conditions are not inherited from the parent.
        IfValue = element.Attribute("if")?.Value;
        IfAnyValue = element.Attribute("ifAny")?.Value;
        IfNoneValue = element.Attribute("ifNone")?.Value;
        foreach (XElement element1 in element.Elements().ToArray())
        {
            if (!CanHaveChildren)
            {
                throw new FiscalCoreException(FiscalErrorEnum.Error_409_State_Conflict, $"Элемент {element.Name.LocalName} не может содержать дочерние элементы");
            }

            // Each child starts from this block's font size and alignment, and formatting tags
            // override one of the two. For example, <center> inside a block with font size 1 gives
            // Align 1 and FontSize 1.
            int currentFontSize = FontSize;
            int currentAlign = Align;
            LogicPrintBlock? child;
            switch (element1.Name.LocalName.ToLower())
            {
                // The font-size levels are: small -1, medium/f0 0, big/f1 1, biggest/f2 2.
                case "small":
                    currentFontSize = -1;
                    child = new LogicPrintBlock();
                    break;
                case "medium":
                case "f0":
                    child = new LogicPrintBlock();
                    currentFontSize = 0;
                    break;
                case "big":
                case "f1":
                    child = new LogicPrintBlock();
                    currentFontSize = 1;
                    break;
                case "biggest":
                case "f2":
                    child = new LogicPrintBlock();
                    currentFontSize = 2;
                    break;
                case "items":
                    child = new ItemsPrintItem();
                    break;
                case "block":
                case "doc":
                    child = new LogicPrintBlock();
                    break;
                case "left":
                    child = new LogicPrintBlock();
                    currentAlign = 0;
                    break;
                case "center":
                    child = new LogicPrintBlock();
                    currentAlign = 1;
                    break;
                case "right":
                    child = new LogicPrintBlock();
                    currentAlign = 2;
                    break;
                case "include":
                    string? categoryName = null;
                    // The default category comes from the nearest DocumentPrintBlock ancestor.
                    LogicPrintBlock? p = this;
                    while (p is not DocumentPrintBlock)
                    {
                        p = p.Parent;
                    }

                    categoryName = ((DocumentPrintBlock)p).CategoryName;
                    string file = element1.Value;
                    string[] split = file.Split(['/', '\\'], StringSplitOptions.RemoveEmptyEntries);
                    // A path such as "a/b" selects category "a" and file "b". With more than two
                    // segments only the first and last are used. A single name keeps the inherited
                    // category.
                    if (split.Length > 1)
                    {
                        categoryName = split.First();
                        file = split.Last();
                    }
                    else
                    {
                        file = split.Last();
                    }

                    child = TemplateProcessor.LoadTemplateInternal(categoryName, file, null, p);
                    break;
                default:
                    child = new LogicPrintBlock();
                    break;
            }

            // Parent is set before child.Parse so that an include nested inside the child can walk
            // up to its document.
            child.Parent = this;
            child.FontSize = currentFontSize;
            child.Align = currentAlign;
            child.Parse(element1, prevElement);
            // Only plain LogicPrintBlock leaves are parsed into rows here. Subclasses such as
            // ItemsPrintItem and included templates are not.
            if (child.GetType() == typeof(LogicPrintBlock) && !element1.Elements().Any())
            {
                PrintRow.Parse(element1, child);
            }

            if (prevElement != null)
            {
                while (prevElement.Parent != null)
                {
                    prevElement = prevElement.Parent;
                }
            }

            // Elements that produced neither children nor rows are dropped. The last kept child
            // then becomes prevElement for the next sibling.
            if (child.Children.Count > 0 || child.Rows.Count > 0)
            {
                Children.Add(child);
                prevElement = child;
            }
        }
    }

    public PrintableDocument Process(IDictionary<string, object?>? data, BaseFiscalModuleWrapper fiscalModule)
    {
        return new PrintableDocument(ProcessRows(data, fiscalModule));
    }

    public List<PrintRow>? ProcessRows(IDictionary<string, object?>? data, BaseFiscalModuleWrapper fiscalModule)
    {
        // The conditions are checked in order: ifAny, then ifNone, then if. A null return tells
        // the caller to omit the block.
        if (!string.IsNullOrEmpty(IfAnyValue))
        {
            object? result = TemplateProcessor.FindValue(data, IfAnyValue);
            // ifAny hides the block when the value is null or an empty string. Any other value
            // passes, including 0.
            if (result is string stringValue && string.IsNullOrEmpty(stringValue))
            {
                return null;
            }

            if (result == null)
            {
                return null;
            }
        }

        if (!string.IsNullOrEmpty(IfNoneValue))
        {
            object? result = TemplateProcessor.FindValue(data, IfNoneValue);
            // ifNone is the reverse of ifAny: the block is shown only when the value is null or an
            // empty string.
            if (result is string stringValue)
            {
                if (!string.IsNullOrEmpty(stringValue))
                {
                    return null;
                }
            }
            else if (result != null)
            {
                return null;
            }
        }

        if (!string.IsNullOrEmpty(IfValue))
        {
            if (!TemplateProcessor.Evaluate(IfValue, data, fiscalModule))
            {
                return null;
            }
        }

        return ProcessRowsInternal(data, fiscalModule);
    }

    /// <summary>
    /// A block with children ignores its own Rows. A leaf expands each row through Clone, which can
    /// yield several rows per template row.
    /// </summary>
    protected virtual List<PrintRow>? ProcessRowsInternal(IDictionary<string, object?>? data, BaseFiscalModuleWrapper fiscalModule)
    {
        List<PrintRow> resultData = [];
        if (Children.Count > 0)
        {
            foreach (LogicPrintBlock child in Children)
            {
                List<PrintRow>? processed = child.ProcessRows(data, fiscalModule);
                if (processed != null)
                {
                    resultData.AddRange(processed);
                }
            }
        }
        else
        {
            resultData.AddRange(Rows.SelectMany(r => r.Clone(data, fiscalModule)));
        }

        return resultData;
    }

    public override string ToString()
    {
        if (Rows.Count > 0)
        {
            return string.Join("\n", Rows.Select(r => r.ToString()));
        }

        // Rows are joined with "\n", while children are joined with Environment.NewLine.
        return string.Join(Environment.NewLine, Children.Select(x => x.ToString()));
    }

    /// <summary>
    /// The empty virtual method lets subclasses release resources.
    /// </summary>
    public virtual void Dispose()
    {
    }
}
