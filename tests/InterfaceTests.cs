using Web_Printer;
using Xunit;

namespace Tests
{
    public class InterfaceTests
    {
        [Fact]
        public void SetUrlVariablesRefusesEmptyOrBlankKey()
        {
            Interface web = new Interface();
            Assert.False(web.SetUrlVariables("", "1"));
            Assert.False(web.SetUrlVariables("   ", "1"));
            Assert.True(web.SetUrlVariables(" cashregister ", " 1 "));
        }
    }
}
