using System.IO;
using Kingdee.BOS.Host;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Apm.Tests
{
    /// <summary>A form runtime on a new temporary database.</summary>
    public static class TestHost
    {
        public static FormRuntime Start()
        {
            return new FormRuntime(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".db"));
        }
    }
}
