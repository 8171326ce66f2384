/*
 * Holds a print template's category, id, read-only flag and optional text, and converts it to and
 * from a JObject. ToJson writes the three fixed keys and adds "text" only when it is non-empty.
 * FromJson reads them back through Helper and leaves Text null when the key is absent.
 */
using System;
using Newtonsoft.Json.Linq;

namespace Commons.Utils;

public class PrintTemplateDTO {
    public PrintTemplateDTO(string category, string id, bool isReadonly) {
        Category = category;
        Id = id;
        IsReadonly = isReadonly;
    }

    public string Category { get; set; }
    public string Id { get; set; }
    public bool IsReadonly { get; set; }
    public string? Text { get; set; }

    public JObject ToJson() {
        JObject json = new() {
            ["category"] = Category,
            ["id"] = Id,
            ["isReadonly"] = IsReadonly
        };

        // An empty Text is left out like null, so it comes back as null after a round trip through
        // FromJson.
        if (!string.IsNullOrEmpty(Text)) {
            json["text"] = Text;
        }

        return json;
    }

    public static PrintTemplateDTO FromJson(JObject json) {
        return new PrintTemplateDTO(
            Helper.getString(json, "category"),
            Helper.getString(json, "id"),
            Helper.getBool(json, "isReadonly")
        ) {
            Text = json.ContainsKey("text") ? Helper.getString(json, "text") : null
        };
    }

    /// <summary>
    /// Text and IsReadonly are ignored, so templates sharing a category and id compare equal.
    /// GetHashCode combines the same two fields to stay consistent.
    /// </summary>
    protected bool Equals(PrintTemplateDTO other) {
        return Category == other.Category && Id == other.Id;
    }

    public override bool Equals(object? obj) {
        if (obj == null) {
            return false;
        }

        if (ReferenceEquals(this, obj)) {
            return true;
        }

        if (obj.GetType() != GetType()) {
            return false;
        }

        return Equals((PrintTemplateDTO)obj);
    }

    public override int GetHashCode() {
        return HashCode.Combine(Category, Id);
    }
}
