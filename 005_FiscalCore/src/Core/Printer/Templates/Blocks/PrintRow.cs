/*
 * Builds rows of print blocks for receipt templates from plain text, XML elements or JSON, and
 * expands them with data at print time. Text parsing makes one row per line, skipping lines whose
 * block has type NONE. Text that looks like XML goes to the parent block's own parser. Element
 * parsing gathers left, center and right attributes and child tags into one row with a shared font
 * size. Clone fills template values into text and QR payloads. When a sole block's result contains
 * tabs, newlines or XML, Clone reparses it into several rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Commons.Utils;
using FiscalCore.Core.Printer.Templates.Xml;
using Newtonsoft.Json.Linq;

namespace FiscalCore.Core.Printer.Templates.Blocks
{
	public class PrintRow : IDisposable
	{
		public LogicPrintBlock Parent { get; set; }
		
		public int FontSize { get; set; } = 1;

		public List<PrintBlock> Children { get; set; } = new List<PrintBlock>();

		public int LineSpacing { get; set; }

		/// <summary>
		/// A fresh DocumentPrintBlock serves as the container, and only its Rows are returned.
		/// </summary>
		public static List<PrintRow> Parse(string data)
		{
			var block = new DocumentPrintBlock();
			Parse(data, block);
			return block.Rows;
		}

		public static void Parse(string data, LogicPrintBlock parent)
		{
			if (CanParseXml(data))
			{
				parent.Parse(data, parent);
				return;
			}

			var list = new List<PrintRow>();
			var rows = data.Split('\n').ToList();
			foreach (var line in rows)
			{
				var row = new PrintRow { Parent = parent, FontSize = parent.FontSize };
				// Each line becomes at most one block, taking the parent's alignment and font
				// size.
				var block = new PrintBlock(row, line, parent.Align, parent.FontSize);

				if(block.Type != PrintBlockType.NONE)
					row.Children.Add(block);
				if(row.Children.Count > 0)
					list.Add(row);
			}
			parent.Rows.AddRange(list);
		}

		/// <summary>
		/// For example, "&lt;f1&gt;Sum&lt;/f1&gt;" counts as XML because it is wrapped in angle
		/// brackets and has a closing tag after index 0. "&lt;row left=\"A\"/&gt;" has no "&lt;/"
		/// and is treated as plain text. Any string containing "&lt;?xml" counts as XML.
		/// </summary>
		private static bool CanParseXml(string data)
		{
			if (data.IndexOf("<?xml", StringComparison.InvariantCulture) >= 0)
				return true;
			data = data.Trim(' ', '\t', '\r', '\n');
			if (data.StartsWith("<") && data.EndsWith(">") && data.IndexOf("</", StringComparison.InvariantCulture) > 0)
				return true;
			return false;
		}

		public static void Parse(XElement element, LogicPrintBlock parent)
		{
			var rows = new List<PrintRow>();

			var row = new PrintRow { Parent = parent };

			// A fontSize attribute overrides the parent's font for the whole row.
			var font = element.Attribute("fontSize")?.Value.parseInt() ?? parent.FontSize;
			
			var alignment = parent.Align;
			
			// Blocks from attributes come before blocks from child elements, in left, center,
			// right order.
			if (element.Attribute("left") != null)
				row.Children.Add(new PrintBlock(row, element.Attribute("left")!.Value, TextAlign.LEFT, font));
			if (element.Attribute("center") != null)
				row.Children.Add(new PrintBlock(row, element.Attribute("center")!.Value, TextAlign.CENTER, font));
			if (element.Attribute("right") != null)
				row.Children.Add(new PrintBlock(row, element.Attribute("right")!.Value, TextAlign.RIGHT, font));

			var children = element.Elements().ToArray();
			for (var i = 0; i < children.Length; i++)
			{
				var child = children[i];
				row.Children.Add(ParseChild(row, child, alignment));
			}
			// An element with no attributes and no children is handled on its own. A "block"
			// element's text is parsed as text into the parent. Any other tag becomes a single
			// child, for example <center>Thanks</center>.
			if (children.Length == 0 && row.Children.Count == 0)
			{
				if (element.Name.LocalName.Equals("block", StringComparison.InvariantCultureIgnoreCase))
				{
					Parse(element.Value, parent);
				}
				else
				{
					row.Children.Add(ParseChild(row, element, alignment));
				}
			}
			if (rows.Count == 0)
				rows.Add(row);
			foreach (var r in rows)
			{
				// Applied last, so it overwrites the font size 0 that ParseChild gives text
				// blocks.
				r.FontSize = font;
				foreach (var b in r.Children)
					b.FontSize = font;
			}

			parent.Rows.AddRange(rows);
		}

		/// <summary>
		/// Align attributes are parsed as integers. Bitmaps default to -1, logos to center, and QR
		/// codes and barcodes to the inherited alignment. Unknown tags throw.
		/// </summary>
		private static PrintBlock ParseChild(PrintRow row, XElement child, int align)
		{
			PrintBlock block;
			var tag = child.Name.LocalName.ToLower();
			switch (tag)
			{
				case "line":
					block = new PrintBlock(row, PrintBlockType.LINE, 0);
					break;
				case "bitmap":
				case "image":
					block = new PrintBlock(row, TemplateProcessor.ParseBitmap(child.Value), child.Attribute("align")?.Value.parseInt() ?? -1);
					break;
				case "logo":
					block = new PrintBlock(row, PrintBlockType.LOGO, child.Attribute("align")?.Value.parseInt() ?? TextAlign.CENTER);
					break;
				case "qr":
				case "qrcode":
					block = new PrintBlock(row, PrintBlockType.QR, child.Attribute("align")?.Value.parseInt() ?? align)
						{
							Qr = child.Value,
							Size = child.Attribute("size")?.Value,
							Correction = child.Attribute("correction")?.Value,
							Padding = tag.Equals("qrcode", StringComparison.InvariantCultureIgnoreCase) ? 1 : 0,
						};
					break;
				case "barcode":
					block = new PrintBlock(row, PrintBlockType.BARCODE, child.Attribute("align")?.Value.parseInt() ?? align)
						{
							Qr = child.Value,
							Size = child.Attribute("size")?.Value,
						};
					break;
				// f0 to f2 all give font size 0 here. The element parser then sets the row's real
				// font size.
				case "f0":
				case "f1":
				case "f2":
					block = new PrintBlock(row, child.Value, align, 0);
					break;
				case "row":
				case "left":
					block = new PrintBlock(row, child.Value, TextAlign.LEFT, 0);
					break;
				case "center":
					block = new PrintBlock(row, child.Value, TextAlign.CENTER, 0);
					break;
				case "right":
					block = new PrintBlock(row, child.Value, TextAlign.RIGHT, 0);
					break;
				default:
					throw new FiscalCoreException(FiscalErrorEnum.ITEM_NOT_FOUND, $"Неизвестный элемент {child.Name.LocalName}");
			}

			return block;
		}

		/// <summary>
		/// Uses short keys: "f" for font size, omitted when 0, and "c" for the children.
		/// </summary>
		public JObject ToJson()
		{
			var json = new JObject();
			if (FontSize != 0)
				json["f"] = FontSize;
			json["c"] = new JArray(Children.Select(t => t.ToJson()));
			return json;
		}

		public static PrintRow FromJson(JObject data)
		{
			var row = new PrintRow();
			// An object with "type" is a single block rather than a row.
			if (data.ContainsKey("type"))
			{
				var block = PrintBlock.FromJson(row, data);
				// A NONE block leaves the row empty with its default font size of 1.
				if (block.Type != PrintBlockType.NONE)
				{
					row.Children.Add(block);
					row.FontSize = block.FontSize;
				}
			}
			else
			{
				row.FontSize = data.ContainsKey("f") ? data.getInt("f") : 0;

				// backward back compatibility
				var children = data.ContainsKey("c") ? data.getArray("c") : data.getArray("children");

				foreach (var item in children.OfType<JObject>())
				{
					var block = PrintBlock.FromJson(row, item);
					row.Children.Add(block);
				}
			}

			return row;
		}

		/// <summary>
		/// Copies only FontSize. Parent, LineSpacing and children are left unset.
		/// </summary>
		public PrintRow CloneWithoutChildren() => new PrintRow {FontSize = FontSize};


		/// <summary>
		/// With null data, this is a plain structural copy into one row. Otherwise text and QR
		/// templates are filled in from data.
		/// </summary>
		public List<PrintRow> Clone(System.Collections.Generic.IDictionary<string, object> data, BaseFiscalModuleWrapper fiscalModule)
		{
			var result = new List<PrintRow>();
			var r = CloneWithoutChildren();
			foreach (var block in Children)
			{
				var b = block.Clone(r);
				if (data != null)
				{
					if (!string.IsNullOrEmpty(block.Text))
					{
						var s = TemplateProcessor.ParseTemplate(block.Text, data, fiscalModule, false);
						// Only a row with a single block expands. For example, text that renders
						// to "Item\t10\nItem2\t20" is parsed into two rows, and the partly built
						// copy is discarded.
						if (Children.Count == 1 && (s.IndexOf('\t') >= 0 || s.IndexOf('\n') >= 0 || CanParseXml(s)))
						{
							var tmpBlock = new LogicPrintBlock();
							Parse(s, tmpBlock);
							// Rows of child blocks are collected depth-first before the block's
							// own rows.
							return WalkRows(tmpBlock);
						}

						b.Text = s;
					}

					if (!string.IsNullOrEmpty(block.Qr))
					{
						b.Qr = TemplateProcessor.ParseTemplate(block.Qr, data, fiscalModule, false);
						// Size and correction are copied only when a QR payload exists.
						b.Correction = block.Correction;
						b.Size = block.Size;
					}
				}

				r.Children.Add(b);
			}

			result.Add(r);
			return result;
		}

		private List<PrintRow> WalkRows(LogicPrintBlock block)
		{
			var result = new List<PrintRow>();
			foreach (var b in block.Children)
			{
				result.AddRange(WalkRows(b));
			}

			result.AddRange(block.Rows);
			return result;
		}

		public override string ToString()
		{
			// Joins blocks with tabs, the same separator the text form uses within a row.
			return string.Join("\t", Children.Select(t => t.ToString()));
		}

		/// <summary>
		/// Only empties the list. The blocks themselves are not disposed here.
		/// </summary>
		public void Dispose()
		{
			Children.Clear();
		}
	}
}
