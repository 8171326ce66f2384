/*
 * Looks up nomenclature by barcode through the fiscal module and stores the result on the request
 * under "items".
 */
namespace FiscalCore.RPC.Handlers
{
    public class NomenclatureFunctionsHandler : BaseFunctionsHandler
    {

        public NomenclatureFunctionsHandler(Core.FiscalCore fiscalCore) : base(fiscalCore)
        {
        }

        public override string Path
        {
            get { return "nomenclature"; }
        }

        public override bool RequiresLicense => true;

        public override bool RequiresStatusCheck => true;

        [RPCMethod(MethodName = "getNomenclature", DoNotLog = true)]
        public void GetNomenclature(RPCRequest request)
        {
            try
            {
                var barcode = request.GetString("barcode");
                // An absent "forceUpdate" counts as false. Only FiscalCoreException is converted
                // to an RPC error; any other exception propagates as thrown.
                var forceUpdate = request.IsProvided("forceUpdate") && request.GetBool("forceUpdate");
                request.Put("items", GetFiscalModule(true).GetNomenclature(barcode, forceUpdate));
            }
            catch (Commons.Utils.FiscalCoreException fe)
            {
                throw new Utils.RPCException(fe);
            }
        }
    }
}
