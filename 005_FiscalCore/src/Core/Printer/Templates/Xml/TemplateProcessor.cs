/*
 * Fills bracketed placeholders in text from receipt data, evaluates small boolean expressions
 * built on that substitution, and finds, caches, lists and stores the XML print templates.
 * ParseTemplate looks up each placeholder through FindValueByPath and FindValueInternal, which
 * walk a dotted path across JSON objects, dictionaries, fiscal TLV records and reflected
 * properties. Evaluate runs ParseTemplate with missing values blanked and passes the result to
 * EvalInternal and EvalBool. LoadTemplate reads through GetTemplate and OpenTemplate, where a file
 * under the settings folder takes priority over the embedded resource of the same name. The parsed
 * document is cached under a lock that ResetCache also takes.
 */
using Commons.Fiscal;
using Commons.Utils;
using Commons.Utils.Graphics;
using FiscalCore.Core.Printer.Templates.Blocks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.IO;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;


namespace FiscalCore.Core.Printer.Templates.Xml;

/// <summary>
/// Выполнение функций, связанных с шаблонами печати
/// </summary>
public static class TemplateProcessor
{
    /// <summary>
    /// Prefix of the embedded resource names, which continue with the category and the file name
    /// joined by dots.
    /// </summary>
    public const string RESOURCE_PATH = "FiscalCore.Resources.PrintTemplates";

    /// <summary>
    /// Загруженные шаблоны
    /// </summary>
    private static readonly IDictionary<string, DocumentPrintBlock> cache = new ConcurrentDictionary<string, DocumentPrintBlock>();

    /// <summary>
    /// Блокировка доступа к кэшу шаблонов
    /// </summary>
    private static readonly object templateLock = new();
    /// <summary>
    /// Корневая сборка для получения ресурсов
    /// </summary>
    private static readonly Assembly rootAssembly = AppDomain.CurrentDomain.GetAssemblies().First(f => f.FullName.StartsWith("FiscalCore,"));

    /// <summary>
    /// Разбор шаблона
    /// </summary>
    /// <param name="template">Шаблон</param>
    /// <param name="data">Данные чека</param>
    /// <param name="fiscalModule">Модуль фискализации</param>
    /// <param name="emptyValue">Обнулять значение, если нет подстановки в шаблоне</param>
    /// <returns></returns>
    public static string ParseTemplate(this string template, object data, BaseFiscalModuleWrapper? fiscalModule, bool emptyValue = false)
    {
        // An empty template gives an empty string. Null data returns the template unchanged, so
        // placeholders and doubled brackets stay in the text.
        if (string.IsNullOrEmpty(template)) return string.Empty;
        if (data == null) return template;
        // Распознавание вставок
        //  Вставка записывается как [param:format], где param - путь к значению в данных, 
        //      format - формат вставки. Форматов может быть несколько, они разделяются двоеточием, например, [date:T].
        //  Найденная вставка заменяется на значение, сконвертированное в строку. 
        //      Например, [taxpayer:UR] - значение taxpayer в верхнем регистре.
        var templateRegex = new Regex(@"\[([^\]]+)");
        // Each match is the text after an opening bracket up to the next closing one. Distinct
        // ensures that a placeholder used twice, such as two copies of [total:M], is resolved
        // once, and both copies are then replaced together.
        var placeholders = templateRegex.Matches(template).OfType<Match>().Select(t => t.Groups[1].Value).Distinct().ToArray();
        foreach (string placeholder in placeholders)
        {
            string origPlaceholder = placeholder.Trim();
            if (origPlaceholder.StartsWith("[["))
            {
                continue;
            }
            string[]? formats = null;

            // For "date:T" the path becomes "date" and the formats become ["T"]. Extra colons add
            // more formats, which run in order.
            string[] tokens = origPlaceholder.Split(new[] { ':' });

            if (tokens.Length > 1)
            {
                formats = tokens.Skip(1).ToArray();
                origPlaceholder = tokens[0];
            }

            // A null result means the path could not be resolved. The placeholder is then either
            // removed or left as written, depending on emptyValue.
            object? value = FindValueByPath(data, origPlaceholder);
            if (value != null)
            {
                string? str = null;
                if (formats != null && formats.Length > 0)
                {
                    // Formats are chained, and each result string becomes the input to the next
                    // format. For example, [name:LR:NE] lowercases the value first and then
                    // replaces it with the marker.
                    foreach (string format in formats)
                    {
                        switch (format.ToUpper())
                        {
                            case "M":
                                // деньги
                                str = Helper.toPrintableMoneyDecimals(Helper.parseDecimal(value), 2);
                                break;
                            case "Q":
                                // количество
                                str = Helper.toDecimalString(Helper.parseDecimal(value));
                                break;
                            case "P":
                                // деньги, число знаков после разделителя зависит от версии ФФД
                                str = Helper.toPrintableMoneyDecimals(Helper.parseDecimal(value),
                                    fiscalModule.FFDVersion > 256 ? 6 : 2);
                                break;
                            case "F":
                                // дробное
                                str = Helper.toDecimalString(Helper.parseDecimal(value));
                                break;
                            // The value must already be a DateTime. Otherwise the cast throws, and
                            // ParseTemplate does not catch the exception.
                            case "T": // дата-время
                                str = Helper.dateToString((DateTime)value);
                                break;
                            case "D": // дата-время
                                str = Helper.dateToStringShort((DateTime)value);
                                break;
                            case "LR": // нижний регистр
                                str = value.ToString().ToLower();
                                break;
                            case "UR": // верхний регистр
                                str = value.ToString().ToUpper();
                                break;
                            // The actual value is discarded, and any resolved value prints as the
                            // marker. Inside Evaluate this makes the token true when the value
                            // exists and empty, hence false, when it does not.
                            case "NE": // Уведомление, что параметр не пустой. Для ветвлений.
                                str = "NON_EMPTY";
                                break;
                            default:
                                str = value.ToString();
                                break;
                        }

                        value = str;
                    }
                }
                else
                {
                    str = value.ToString();
                }

                // The replacement uses the raw captured text, including any formats and spaces, so
                // it matches the placeholder exactly as it appears in the template.
                template = template.Replace("[" + placeholder + "]", str);
            }
            else if (emptyValue)
            {
                template = template.Replace("[" + placeholder + "]", string.Empty);
            }

        }
        // Doubled brackets become single ones only after all substitutions. This lets a template
        // print literal brackets.
        template = template.Replace("[[", "[").Replace("]]", "]");
        return template;
    }


    /// <summary>
    /// Поиск значения в объекте по контексту. Например, a.b.c - получить свойство с с объекта b, который является свойством объекта 
    /// </summary>
    /// <param name="data"></param>
    /// <param name="path"></param>
    /// <returns></returns>
    private static object? FindValueByPath(object? data, string path)
    {
        // The first path segment is looked up only when data is a JObject or a string-keyed
        // dictionary. For any other type the result is null. For "receipt.total" the first segment
        // is "receipt" and ["total"] is left for FindValueInternal.
        string[] pTokens = path.Split('.');
        object? v = null;
        string vName = pTokens[0];
        pTokens = pTokens.Skip(1).ToArray();
        if (data is JObject jObject)
        {
            // A one-segment path on a JObject returns the token itself. Deeper paths return raw
            // values through FindValueInternal.
            v = pTokens.Length == 0 ? jObject[vName] : FindValueInternal(jObject[vName], pTokens, 0);
        }
        else if (data is IDictionary<string,object> dictionary)
        {
            if (dictionary.ContainsKey(vName))
            {
                v = pTokens.Length == 0 ? dictionary[vName] : FindValueInternal(dictionary[vName], pTokens, 0);
            }
        }
        return v;
    }

    /// <summary>
    /// Only the first bracketed part of path is used, without its leading bracket. For example,
    /// "[a.b]" searches "a.b". Formats are not split off, and text without a bracket gives null.
    /// </summary>
    public static object? FindValue(object? data, string path)
    {
        // Extract values of the form "[value]".
        Regex bracketedValuePattern =
            new Regex(@"\[([^\]]+)");

        Match match = bracketedValuePattern.Match(path);
        if (match.Success)
        {
            return FindValueByPath(data, match.Groups[1].Value);
        }
        return null;
    }

    /// <summary>
    /// Поиск свойства по пути с уровнем
    /// </summary>
    /// <param name="source"></param>
    /// <param name="path"></param>
    /// <param name="index"></param>
    /// <returns></returns>
    private static object? FindValueInternal(object? source, string[] path, int index)
    {
        // Resolves path[index] on source and recurses until the last segment. Any exception is
        // swallowed and gives null, including the GetType call on a null intermediate value, an
        // unknown tag name or an indexer key of the wrong type.
        try
        {
            string vName = path[index];
            object? value = null;
            if (source is JObject jObject)
            {
                if (jObject.ContainsKey(vName))
                {
                    value = jObject[vName].GetRawValue();
                }
            }
            else if (source is FnRecord fnRecord)
            {
                // For fiscal records the segment name is converted to an FnTag, and the value of
                // that tag's TLV is used. A missing TLV gives null.
                FnTag tag = Helper.ToEnum<FnTag>(vName);
                TLV? v = fnRecord.GetTLV(tag);
                value = v?.Value;
            }
            else if (source is STLVField field)
            {
                FnTag tag = Helper.ToEnum<FnTag>(vName);
                TLV? v = field.GetTLV(tag);
                value = v?.Value;
            }
            else
            {
                // An ordinary object is read through a public property with the exact segment
                // name. If there is none, the first indexed property with a getter is called with
                // the segment string as its key, as with a dictionary's indexer.
                Type t = source.GetType();
                PropertyInfo? pInfo = t.GetProperty(vName);
                if (pInfo == null)
                {
                    foreach (PropertyInfo pi in t.GetProperties())
                    {
                        var indexParameters = pi.GetIndexParameters();
                        if (indexParameters.Length == 0)
                        {
                            continue;
                        }

                        var getMethod = pi.GetGetMethod();

                        if (getMethod != null)
                        {
                            value = getMethod.Invoke(source, new object[] { path[index] });
                            break;
                        }
                    }
                }
                else
                {
                    value = pInfo.GetValue(source);
                }
            }

            // The value at the last segment is returned. Otherwise the walk continues one level
            // deeper from that value.
            return index == path.Length - 1 ? value : FindValueInternal(value, path, index + 1);
        }
        catch
        {
            // ignored
        }

        return null;
    }

    /// <summary>
    /// Evaluate to boolean. Simple evaluation engine
    /// Supported syntax:
    /// - values are boolean, int, string
    /// - logical operators: and (&amp; or *), or (|), not(!)
    /// - numerical comparisons: less (&lt; or :L:), greater (&gt; or :M:), equal (=) and non-equal (^). Equal (=) and non-equal (^) work with strings too.
    /// - placeholders of the form [param:format] are substituted from data before evaluation
    /// Example:
    /// - Evaluate("[count] :M: 0 &amp; [name:NE]", data, null)
    /// </summary>
    /// <param name="expression"></param>
    /// <param name="data"></param>
    /// <param name="fiscalModule"></param>
    /// <returns></returns>
    public static bool Evaluate(string expression, IDictionary<string, object> data, BaseFiscalModuleWrapper? fiscalModule)
    {
        // Placeholders are substituted with emptyValue set to true, so a missing value becomes an
        // empty operand, which EvalBool treats as false.
        return EvalInternal(ParseTemplate(expression, data, fiscalModule, emptyValue: true));
    }

    /// <summary>
    /// Splits the expression into operand and operator tokens, then folds them strictly left to
    /// right with no precedence.
    /// </summary>
    private static bool EvalInternal(string data)
    {
        List<string> tokens = new();
        StringBuilder curToken = new StringBuilder();
        // tokenizer
        for (int i = 0; i < data.Length; i++)
        {
            char c = data[i];
            switch (c)
            {
                case '(':
                    {
                        // The text up to the first closing parenthesis after this one is evaluated
                        // recursively. It is inserted as "True" or "False", which bool.TryParse in
                        // EvalBool accepts again.
                        int p2 = data.IndexOf(')', i);
                        if (p2 < 0)
                        {
                            throw new FiscalCoreException(FiscalErrorEnum.WARNING,
                                "Invalid expression " + data);
                        }

                        tokens.Add(EvalInternal(data.Substring(i + 1, p2 - i - 1)).ToString());
                        i = p2;
                        break;
                    }
                case '&':
                case '|':
                case '*': // функциональный аналог оператора умножения
                case '<':
                case '>':
                case '=':
                case '^':
                    // An operator ends the pending operand, which is trimmed, and is then added as
                    // a separate token.
                    if (curToken.Length > 0)
                    {
                        tokens.Add(curToken.ToString().Trim());
                        curToken.Clear();
                    }

                    tokens.Add(c.ToString());
                    break;
                case ':':
                    if (curToken.Length > 0)
                    {
                        tokens.Add(curToken.ToString().Trim());
                        curToken.Clear();
                    }


                    // A colon starts a word that runs to the next colon. :M: becomes ">" and :L:
                    // becomes "<", and any other word is kept as its own token.
                    int p = data.IndexOf(':', i + 1);
                    // With no closing colon, the colon is kept as an ordinary character of the
                    // next operand.
                    if (p < 0)
                    {
                        curToken.Append(c);
                    }
                    else
                    {
                        string meta = data.Substring(i + 1, p - i - 1);
                        switch (meta.ToUpper())
                        {
                            case "M":
                                tokens.Add(">");
                                break;
                            case "L":
                                tokens.Add("<");
                                break;
                            default:
                                tokens.Add(":" + meta + ":");
                                continue;
                        }


                        // Moves to the closing colon so that the loop resumes right after the
                        // word.
                        i = p;
                    }

                    break;
                default:
                    curToken.Append(c);
                    break;
            }
        }

        if (curToken.Length > 0)
        {
            tokens.Add(curToken.ToString().Trim());
            curToken.Clear();
        }

        // An expression that is empty after substitution evaluates to false.
        if (tokens.Count == 0) return false;
        try
        {
            bool value = false;
            // For ["5", ">", "0", "&", "x"] the value starts as EvalBool("5"), so true. Then 5 > 0
            // gives true, and & EvalBool("x") gives true. Operand tokens match no case and are
            // skipped.
            value = EvalBool(tokens[0]);

            for (int i = 1; i < tokens.Count; i++)
            {
                string token = tokens[i];
                if (i > 0)
                {
                    switch (token)
                    {
                        case "&":
                        case "*":
                            value &= EvalBool(tokens[i + 1]);
                            break;
                        case "|":
                            value |= EvalBool(tokens[i + 1]);
                            break;
                        case "=":
                            // A comparison replaces everything accumulated so far. For example, "a
                            // | 1 = 2" is false whatever a is.
                            value = string.Compare(tokens[i - 1], tokens[i + 1], StringComparison.Ordinal) == 0;
                            break;
                        case "^":
                            value = string.Compare(tokens[i - 1], tokens[i + 1], StringComparison.Ordinal) != 0;
                            break;
                        case ">":
                            // Both operands must parse as long integers. An empty or non-numeric
                            // operand, or an operator with nothing after it, throws and is wrapped
                            // below.
                            value = long.Parse(tokens[i - 1]) > long.Parse(tokens[i + 1]);
                            break;
                        case "<":
                            value = long.Parse(tokens[i - 1]) < long.Parse(tokens[i + 1]);
                            break;
                    }
                }
            }

            return value;
        }
        catch(Exception ex)
        {
            // Parsing or indexing errors are reported as a warning-level FiscalCoreException that
            // includes the substituted expression.
            throw new FiscalCoreException(FiscalErrorEnum.WARNING,
                "Invalid expression " + data+": "+ex.Message);
        }
    }

    private static bool EvalBool(string data)
    {
        // A leading "!" inverts the result. For example, "!" alone leaves an empty operand, which
        // is false, so it inverts to true.
        bool inverse = data.StartsWith("!");
        data = data.TrimStart('!');
        bool value;
        // "true" and "false" are accepted in any letter case. Integers count as true when they are
        // non-zero, and any other non-empty text counts as true. So "0" is false and "abc" is
        // true.
        if (bool.TryParse(data, out bool boolValue))
        {
            value = boolValue;
        }
        else if (int.TryParse(data, out int intValue))
        {
            value = intValue != 0;
        }
        else
        {
            value = !string.IsNullOrEmpty(data);
        }

        return inverse ? !value : value;
    }

    public static BitmapWrapper? ParseBitmap(string data)
    {
        // Decodes base64 image data through the shared helper.
        return Helper.base64ToBitmap(data);
    }

    public static void ResetCache()
    {
        // Uses the same lock as LoadTemplate, so no load can add entries while the cache is
        // emptied. Documents that LoadTemplate already returned are these same instances and get
        // disposed here.
        lock (templateLock)
        {
            foreach (DocumentPrintBlock doc in cache.Values)
            {
                doc.Dispose();
            }
            cache.Clear();
        }
    }

    public static DocumentPrintBlock LoadTemplate(string category, string name, string fallback)
    {
        lock (templateLock)
        {
            // The key is lowercased, so names that differ only in case share one entry. The
            // fallback is not part of the key, so a template that was loaded through its fallback
            // stays cached under the requested name until ResetCache.
            string idx = (category + "/" + name).ToLower();
            if (cache.ContainsKey(idx))
            {
                return cache[idx];
            }
            else
            {
                // Parsing happens inside the lock, so concurrent first requests for the same key
                // parse the template only once.
                DocumentPrintBlock loaded = LoadTemplateInternal(category, name, fallback, null);
                cache[idx] = loaded;
                return loaded;
            }
        }
    }

    internal static DocumentPrintBlock LoadTemplateInternal(string category, string name, string fallback, LogicPrintBlock? parent)
    {
        if (parent != null)
        {
            while (parent.Parent != null)
            {
                parent = parent.Parent;
            }
        }

        // The text may come from the fallback template. SourceName still records the requested
        // name. Carriage returns are removed before the XML is parsed into a document block with
        // no parent.
        PrintTemplateDTO template = GetTemplate(category, name, fallback);
        DocumentPrintBlock block = new()
        {
            SourceName = name,
            CategoryName = category,
        };
        string data = template.Text;
        data = data.Replace("\r", string.Empty);
        data = data.Replace("\r", string.Empty);
        block.Parse(XElement.Parse(data), null);
        return block;
    }

    private static Stream? OpenTemplate(string category, string name, out bool isReadonly)
    {
        // For example, category "receipt" and name "sale" become "receipt/sale.xml".
        if (!name.EndsWith(".xml"))
        {
            name += ".xml";
        }

        string path = Path.Combine(category, name);

        // A file under the settings folder takes priority and is reported as editable, but only
        // when its resolved path stays inside PrintTemplates.
        string path1 = Path.Combine(FiscalCore.SETTINGS_FOLDER, "PrintTemplates", path);
        if (IsInsideFolder(Path.Combine(FiscalCore.SETTINGS_FOLDER, "PrintTemplates"), path1) && File.Exists(path1))
        {
            isReadonly = false;
            return File.OpenRead(path1);
        }
        else
        {
            isReadonly = true;
            // Otherwise separators become dots to form the resource name. For example,
            // "receipt/sale.xml" becomes FiscalCore.Resources.PrintTemplates.receipt.sale.xml. A
            // missing resource returns null, and GetTemplate reports that as not found.
            path = path.Trim('/', '\\').Replace("\\", ".").Replace("/", ".");
            return rootAssembly.GetManifestResourceStream($"{RESOURCE_PATH}.{path}");
        }
    }

    private static bool IsInsideFolder(string baseFolder, string path)
    {
        string root = Path.GetFullPath(baseFolder);
        if (!root.EndsWith(Path.DirectorySeparatorChar))
        {
            root += Path.DirectorySeparatorChar;
        }
        // Both paths are resolved to full form and end with a separator. This way a folder named
        // PrintTemplates2 does not match the prefix PrintTemplates/, and "../" segments are
        // resolved before the comparison.
        string full = Path.GetFullPath(path) + Path.DirectorySeparatorChar;
        return full.StartsWith(root, StringComparison.Ordinal);
    }

    public static PrintTemplateDTO[] GetTemplates(string? categoryId = null)
    {
        List<PrintTemplateDTO> data = new List<PrintTemplateDTO>();
        string path = string.IsNullOrEmpty(categoryId)
            ? Path.Combine("PrintTemplates")
            : Path.Combine("PrintTemplates", categoryId);

        string resourcePath = string.IsNullOrEmpty(categoryId)
            ? RESOURCE_PATH
            : RESOURCE_PATH + "." + categoryId;

        var resNames = rootAssembly.GetManifestResourceNames().Where(n => n.StartsWith(resourcePath));

        foreach (string resName in resNames)
        {
            // After the prefix, the resource name is split at its first dot. "receipt.sale.xml"
            // gives category "receipt" and then "sale.xml", whose extension is dropped.
            string[] tokens = resName.Substring(RESOURCE_PATH.Length + 1).Split('.', 2);
            data.Add(new PrintTemplateDTO(tokens[0], Path.GetFileNameWithoutExtension(tokens[1]), true));
        }

        string path1 = Path.Combine(FiscalCore.SETTINGS_FOLDER, path);
        if (IsInsideFolder(Path.Combine(FiscalCore.SETTINGS_FOLDER, "PrintTemplates"), path1) && Directory.Exists(path1))
        {
            // Files from the settings folder replace embedded entries that PrintTemplateDTO's
            // equality treats as the same. Each file's category is the name of its immediate
            // parent folder.
            Directory.GetFiles(path1, "*.xml", SearchOption.AllDirectories).ToList()
                .ForEach(f =>
                {
                    string cat = Path.GetFileName(Path.GetDirectoryName(f));
                    string name = Path.GetFileNameWithoutExtension(Path.GetFileName(f));
                    PrintTemplateDTO dto = new PrintTemplateDTO(cat, name, false);
                    if (data.Contains(dto))
                    {
                        data.Remove(dto);
                    }

                    data.Add(dto);
                });
        }

        return data.ToArray();
    }

    public static PrintTemplateDTO GetTemplate(string categoryId, string templateId, string? fallbackId)
    {
        try
        {
            using Stream? stream = OpenTemplate(categoryId, templateId, out bool isReadonly);
            // A null stream and a missing file both go through the same FileNotFoundException
            // path.
            if (stream == null)
            {
                throw new FileNotFoundException();
            }

            using StreamReader reader = new(stream);
            return new PrintTemplateDTO(categoryId, templateId, isReadonly)
            {
                Text = reader.ReadToEnd()
            };
        }
        catch (FileNotFoundException)
        {
            // The fallback gets exactly one retry and is given no further fallback. If it is
            // missing too, the error names the fallback id.
            if (!string.IsNullOrEmpty(fallbackId))
            {
                return GetTemplate(categoryId, fallbackId, null);
            }

            throw new FiscalCoreException(FiscalErrorEnum.WARNING, $"Шаблон {categoryId}/{templateId} не найден");
        }
    }

    public static void SetTemplate(PrintTemplateDTO template)
    {
        // User templates are stored under the settings folder as category/id.xml. A category or id
        // that resolves outside PrintTemplates is rejected.
        string documentPath = Path.Combine(FiscalCore.SETTINGS_FOLDER, "PrintTemplates", template.Category, template.Id + ".xml");
        if (!IsInsideFolder(Path.Combine(FiscalCore.SETTINGS_FOLDER, "PrintTemplates"), documentPath))
        {
            throw new FiscalCoreException(FiscalErrorEnum.WARNING, $"Недопустимое имя шаблона {template.Category}/{template.Id}");
        }
        // Empty text deletes the user copy, so OpenTemplate returns to the embedded resource. The
        // cache is not touched here, so LoadTemplate keeps returning the earlier document until
        // ResetCache is called.
        if (string.IsNullOrEmpty(template.Text))
        {
            // удаляем шаблон
            if (File.Exists(documentPath))
            {
                File.Delete(documentPath);
            }
        }
        else
        {
            // Creates the category folder if needed, then overwrites any earlier file with the new
            // text.
            Directory.CreateDirectory(Path.GetDirectoryName(documentPath));
            File.WriteAllText(documentPath, template.Text);
        }
    }
}
