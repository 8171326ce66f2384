/*
 * Empty type passed to text methods, carrying no settings.
 */
namespace Commons.Utils.Graphics
{
    public class StringFormat
    {
        public StringFormat()
        {
        }
    }
}
