using Commons.Utils;
using Commons.Utils.Graphics;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Linq;

namespace FiscalCore.Core.Printer.Templates.Blocks;

/// <summary>
/// Вывод блока
/// </summary>
public class PrintBlock
{
    private readonly PrintRow row;

    /// <summary>
    /// Used by FromJson and Clone, which set the fields through initializers.
    /// </summary>
    private PrintBlock(PrintRow row)
    {
        this.row = row;
    }

    public PrintBlock(PrintRow row, PrintBlockType type, int align)
    {
        this.row = row;
        this.type = type;
        this.align = align;

    }

    /// <summary>
    /// Генератор текстового или графического блока
    /// </summary>
    /// <param name="row"></param>
    /// <param name="text"></param>
    /// <param name="align"></param>
    /// <param name="defaultFontSize"></param>
    public PrintBlock(PrintRow row, string text, int align, int defaultFontSize = 0)
    {
        this.row = row;
        this.align = align;
        fontSize = defaultFontSize;
        // At most one size prefix is read, then a type prefix, so ##BIG####QR##data is valid. Each
        // Substring length equals its prefix length.
        if (text.StartsWith("##BIGGEST##"))
        {
            text = text.Substring(11);
            fontSize = 3;
        }
        else if (text.StartsWith("##BIG##"))
        {
            text = text.Substring(7);
            fontSize = 2;
        }
        else if (text.StartsWith("##MED##"))
        {
            text = text.Substring(7);
            fontSize = 1;
        }
        else if (text.StartsWith("##SMALL##"))
        {
            text = text.Substring(9);
            fontSize = 0;
        }
        else if (text.StartsWith("##SMALLER##"))
        {
            text = text.Substring(11);
            fontSize = -1;
        }
        if (text.StartsWith("##QR##"))
        {
            type = PrintBlockType.QR;
            qr = text.Substring(6);
        }
        else if (text.StartsWith("##BARCODE##"))
        {
            type = PrintBlockType.BARCODE;
            qr = text.Substring(11);
        }
        else if (text.StartsWith("##LINE##"))
        {
            type = PrintBlockType.LINE;
        }
        else if (text.StartsWith("##LOGO##"))
        {
            // The logo is always centered, whatever align was passed.
            type = PrintBlockType.LOGO;
            this.align = 1;
        }
        else if (text.StartsWith("##IMG##"))
        {
            type = PrintBlockType.BITMAP;
            // The base64 source is kept because ToJson writes it back.
            sourceBitmap = text.Substring(7);
            bitmap = Helper.base64ToBitmap(sourceBitmap);
        }
        else
        {
            // проверяем, не задан ли комплексный блок (табличная разметка)
            List<PrintBlock> children = new();
            // In a complex block the columns live in row.Children, not in this block, and they
            // replace any children the row already had.
            if (text.StartsWith("\t") && text.EndsWith("\t"))
            {
                // комплексный блок автовыравнивания
                // это конструкция \tTEXT\t - текст по центру независимо от остальных колонок
                type = PrintBlockType.COMPLEX;
                text = text.Replace("\t", "");
                children.Add(new PrintBlock(row, text, 1, fontSize));
                row.Children = children;

            }
            else if (text.Contains("\t"))
            {
                // комплесный блок выравнивания
                string[] tokens = text.Split("\t");
                for (int i = 0; i < tokens.Length; i++)
                {
                    string token = tokens[i];
                    if (i == tokens.Length - 1)
                    {
                        // Children inherit the block's font size, and each child parses its own
                        // prefixes.
                        children.Add(new PrintBlock(row, token, 2, fontSize));
                    }
                    else if (i > 0)
                    {
                        children.Add(new PrintBlock(row, token, 1, fontSize));
                    }
                    else
                    {
                        children.Add(new PrintBlock(row, token, 0, fontSize));
                    }
                }
                row.Children = children;

                type = PrintBlockType.COMPLEX;
            }
            else
            {

                type = PrintBlockType.TEXT;
                this.text = text;
            }
        }
    }

    public PrintBlock(PrintRow row, BitmapWrapper bitmap, int align)
    {
        this.row = row;
        this.type = PrintBlockType.BITMAP;
        this.bitmap = bitmap;
        this.align = align;
    }

    /// <summary>
    /// Строка, в которой содержится блок
    /// </summary>
    public PrintRow Row => row;
    private PrintBlockType type;
    /// <summary>
    /// Тип блока
    /// </summary>
    public PrintBlockType Type => type;
    private string text;
    /// <summary>
    /// Текст блока. Для графических всегда null
    /// </summary>
    public string Text
    {
        get => text;
        set => text = value;
    }
    /// <summary>
    /// Графическая информация блока. Для текстовых всегда null
    /// </summary>
    public BitmapWrapper? Bitmap => bitmap;
    /// <summary>
    /// Данные QR кода
    /// </summary>
    public string? Qr
    {
        get => qr;
        set => qr = value;
    }
    private int align;
    /// <summary>
    /// Выравнивание по горизонтали. 0 - влево, 1 - по центру, 2 - вправо
    /// </summary>
    public int Align
    {
        get => align;
        set => align = value;
    }
    private int fontSize;
    /// <summary>
    /// Относительный размер шрифта блока. 0-средний, 1, 2 - увеличенный, &lt; 0 - уменьшенный
    /// </summary>
    public int FontSize
    {
        get => fontSize;
        set => fontSize = value;
    }
    private readonly string? sourceBitmap;
    private BitmapWrapper? bitmap;
    private string? qr;
    /// <summary>
    /// Кол-во символов, влезающих в строку
    /// </summary>
    public int CharsFit { get; set; }
    /// <summary>
    /// Занимаемая ширина (вычисляется автоматически)
    /// </summary>
    public int Width { get; set; }
    /// <summary>
    /// Высота первой строки для высоты блока QR кода (ConfigSetting.printTemplate.qr.line1height)
    /// </summary>
    public int Line1Height { get; set; }
    /// <summary>
    /// Отступ от блока
    /// </summary>
    public int Padding { get; set; }
    /// <summary>
    /// Характеристики коррекции ошибок QR
    /// </summary>
    public string? Correction { get; set; }
    /// <summary>
    /// Размер QR кода
    /// </summary>
    public string? Size { get; set; }
    /// <summary>
    /// Перевод блока в Json для переноса параметров печати на менее мощные устройства
    /// </summary>
    /// <returns></returns>
    public JObject ToJson()
    {
        JObject jObject = new JObject
        {
            ["t"] = (int)type
        };
        // Zero alignment is omitted because FromJson defaults it to 0.
        if (align != 0)
        {
            jObject["a"] = align;
        }
        // The font size is omitted when it equals the row's, since FromJson falls back to
        // row.FontSize.
        if (fontSize != row.FontSize)
        {
            jObject["f"] = fontSize;
        }

        if (!string.IsNullOrEmpty(text))
        {
            jObject["text"] = text;
        }

        if (bitmap != null)
        {
            jObject["bitmap"] = Helper.base64BitmapAddMediaType(sourceBitmap ?? bitmap.bitmapToBase64());
        }

        if (!string.IsNullOrEmpty(qr))
        {
            jObject["qr"] = qr;
        }

        return jObject;
    }

    /// <summary>
    /// Загрузка строки из Json (для переноса параметров печати на менее мощные устройства)
    /// </summary>
    /// <param name="row"></param>
    /// <param name="json"></param>
    /// <returns></returns>
    public static PrintBlock FromJson(PrintRow row, JObject json)
    {
        // Reads both the short keys (t, a, f) and the long keys (type, align, fontSize).
        PrintBlockType type = (PrintBlockType)(!json.ContainsKey("t") ? json.getInt("type") : json.getInt("t"));
        int align = json.ContainsKey("a") ? json.getInt("a") : (json.ContainsKey("align") ? json.getInt("align") : 0);
        int fontSize = json.ContainsKey("f") ? json.getInt("f") : (json.ContainsKey("fontSize") ? json.getInt("fontSize") : row.FontSize);
        string? text = null;
        BitmapWrapper? bitmap = null;
        string? qr = null;
        if (json.ContainsKey("text"))
        {
            text = json.getString("text");
        }

        if (json.ContainsKey("bitmap"))
        {
            bitmap = Helper.base64ToBitmap(json.getString("bitmap"));
        }

        if (json.ContainsKey("qr"))
        {
            qr = json.getString("qr");
        }

        return new PrintBlock(row)
        {
            type = type,
            text = text ?? string.Empty,
            align = align,
            fontSize = fontSize,
            bitmap = bitmap,
            qr = qr,
        };
    }

    public override string ToString()
    {
        switch (Type)
        {
            case PrintBlockType.COMPLEX:
                // Rebuilds the tab-separated form from the row's children.
                return string.Join("\t", row.Children.Where(c => c != this).Select(c => c.ToString()));
            case PrintBlockType.BITMAP:
                return "BITMAP";
            case PrintBlockType.LOGO:
                return "LOGO";
            case PrintBlockType.LINE:
                return "---";
            default:
                return Text;
        }
    }

    public PrintBlock Clone(PrintRow row)
    {
        return new PrintBlock(row)
        {
            type = type,
            text = text,
            align = align,
            fontSize = fontSize,
            bitmap = bitmap?.Clone(),
            qr = qr,
        };
    }
}
