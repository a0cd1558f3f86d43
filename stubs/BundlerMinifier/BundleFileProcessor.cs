// Stand-in for the BundlerMinifier.Core package (not served by the package registry): only what
// the plug-in calls. A bundle's output file gets its input files' content, in order; paths are
// relative to the folder of the bundle's config file; either slash separates folders, as on
// Windows. No minifying.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace BundlerMinifier
{
    public class Bundle
    {
        public string FileName { get; set; }
        public string OutputFileName { get; set; }
        public List<string> InputFiles { get; set; } = new List<string>();
    }

    public class BundleFileProcessor
    {
        public bool Process(string fileName, IEnumerable<Bundle> bundles)
        {
            var folder = Path.GetDirectoryName(Local(fileName));
            foreach (var bundle in bundles)
            {
                var output = new StringBuilder();
                foreach (var input in bundle.InputFiles)
                    output.AppendLine(File.ReadAllText(Path.Combine(folder, Local(input))));
                var outputPath = Path.Combine(folder, Local(bundle.OutputFileName));
                Directory.CreateDirectory(Path.GetDirectoryName(outputPath));
                File.WriteAllText(outputPath, output.ToString());
            }
            return bundles.Any();
        }

        private static string Local(string path) => path.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);
    }
}
