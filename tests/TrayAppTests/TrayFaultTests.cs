using Newtonsoft.Json.Linq;
using RenvoNexTrayApp.Forms;
using System.Threading;
using Xunit;

namespace TrayAppTests
{
    /// <summary>The branches the poll loop and the forms check, against the service or without it.</summary>
    public class TrayFaultTests
    {
        [Fact]
        public void DeadServiceMarksTheCoresOfflineWithoutErrorBoxes()
        {
            using (var tray = new Tray())
            {
                Thread.Sleep(3500);
                Assert.Equal("localhost:4445: нет связи\nlocalhost:4447: нет связи", tray.TrayText);
                Assert.Empty(Tray.ErrorBoxes);
            }
        }
    }
}
