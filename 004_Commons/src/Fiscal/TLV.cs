namespace Commons.Fiscal
{
    /// <summary>
    /// The old name of TLVField, still used for variables that take GetTLV's result
    /// (TemplateProcessor); a TLVField converts to it, null to null.
    /// </summary>
    public class TLV
    {
        private readonly TLVField source;

        private TLV(TLVField source)
        {
            this.source = source;
        }

        public object Value => source.Value;

        public static implicit operator TLV?(TLVField? field)
        {
            return field == null ? null : new TLV(field);
        }
    }
}
