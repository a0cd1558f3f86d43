/*
 * Bundle orderer that keeps files in the order they were added by returning the sequence
 * unchanged.
 */
using System.Collections.Generic;
using System.Web.Optimization;

namespace DalmeRen.Plugin.CDN.UI
{
    public class AsIsBundleOrderer : System.Web.Optimization.IBundleOrderer
    {
        public virtual IEnumerable<BundleFile> OrderFiles(BundleContext context, IEnumerable<BundleFile> files)
        {
            return files;
        }
    } 
}
