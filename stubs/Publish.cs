/*
  Stand-in for System.EnterpriseServices.Internal.Publish, compiled into lacutil in place of Mono's
  when the build is not on Windows (Mono's GacInstall throws NotImplementedException). It holds only
  the member that lacutil calls, and hands the file to Mono's gacutil, into the GAC that the Mono
  runtime reads: the first folder of MONO_GAC_PREFIX when that is set, else gacutil's default GAC.
*/

using System.Diagnostics;
using System.IO;

namespace System.EnterpriseServices.Internal
{
    public class Publish
    {
        public void GacInstall(string AssemblyPath)
        {
            string stArguments = string.Format("-i \"{0}\"", AssemblyPath);
            string stGacPrefix = Environment.GetEnvironmentVariable("MONO_GAC_PREFIX");
            if (!string.IsNullOrEmpty(stGacPrefix))
                stArguments += string.Format(" -gacdir \"{0}\"", stGacPrefix.Split(Path.PathSeparator)[0]);

            ProcessStartInfo startInfo = new ProcessStartInfo("gacutil", stArguments);
            startInfo.UseShellExecute = false;
            using (Process gacutil = Process.Start(startInfo))
                gacutil.WaitForExit();
        }
    }
}
