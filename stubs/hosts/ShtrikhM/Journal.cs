// Stand-in for a Shtrikh-M fiscal printer (not the product): the journal of what it printed, one
// JSON object a line, appended as each thing is printed so that a run can read it at any time.
using System.Text.Encodings.Web;
using System.Text.Json;

namespace ShtrikhMHost
{
    public sealed class Journal
    {
        private static readonly JsonSerializerOptions Options = new JsonSerializerOptions
        {
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        };

        private readonly string path;
        private readonly object gate = new object();
        private int lastJob;

        public Journal(string path)
        {
            this.path = Path.GetFullPath(path);
            Directory.CreateDirectory(Path.GetDirectoryName(this.path));
        }

        public int NewJob() => Interlocked.Increment(ref lastJob);

        public void Append(Dictionary<string, object> entry)
        {
            string line = JsonSerializer.Serialize(entry, Options);
            lock (gate)
            {
                File.AppendAllText(path, line + "\n");
            }
        }
    }
}
