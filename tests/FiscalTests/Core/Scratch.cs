using Newtonsoft.Json.Linq;
using Xunit;
using Xunit.Abstractions;

namespace FiscalTests.Core
{
    [Collection("BlankCore")]
    public class Scratch
    {
        private readonly BlankService s; private readonly ITestOutputHelper o;
        public Scratch(BlankService s, ITestOutputHelper o) { this.s = s; this.o = o; }

        [Fact]
        public void Explore()
        {
            o.WriteLine(s.Module.FiscalMemoryNumber + " " + s.Module.GetLicenseStatus() + " " + s.Module.IsLicenseValid());
            o.WriteLine(s.Call("shifts/getState", new JObject()).ToString());
            o.WriteLine(s.Call("shifts/openDay", new JObject()).ToString());
            o.WriteLine(s.Call("bills/openAndCloseRec", JObject.Parse(@"{recType:1, goods:[{count:'2',price:'150.50',itemName:'Хлеб'}], payItems:[{payType:0,total:'400'}], receiptOptions:{outputs:[{type:'Bitmaps'}]}}")).ToString().Substring(0, 1500));
            o.WriteLine(s.Call("shifts/getState", new JObject()).ToString());
            o.WriteLine(s.Call("nope/x", new JObject()).ToString());
        }
    }
}
