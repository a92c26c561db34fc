using System.IO;
using Xunit;

namespace MechaChameleon.Tests
{
    public class Smoke
    {
        [Fact]
        public void Loads()
        {
            using var g = new Game();
            g.Run("wait 2", "key F6", "mouse 960 540", "press left", "mouse 970 545", "release left", "key F6");
            Assert.True(File.Exists(Path.Combine(g.SaveDir, "paint_basecolor.png")));
        }
    }
}
