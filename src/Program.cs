/*
  
  Convention of LAC:
  
   There are 3 kinds of local assembly cache folders in LacBinaries:

   GAC_32 contains the files of 32-bit (x86) assemblies.

   GAC_64 contains the files of 64-bit (IA64, Amd64) assemblies.

   GAC_MSIL contains all MSIL files and the files of any other architecture.
*/




using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Permissions;
using System.Globalization;
using System.Security.Principal;
using System.Security.AccessControl;
using System.EnterpriseServices.Internal;
using System.Diagnostics;
using PELTELOR.ElreVia.LACUtil.Properties;

namespace PELTELOR.ElreVia.LACUtil
{
    /// <summary>
    /// Static helpers for code-base normalisation and for comparing an assembly's public key token
    /// with a fixed set of three tokens. The copyrefs command uses them to pick its load path and
    /// to filter references.
    /// </summary>
    static class AssemblyLoader
    {
        /// <summary>
        /// PublicKeyToken for System, Microsoft.* and so on
        /// </summary>
        private readonly static byte[] PUBLIC_KEY_TOKEN_1 = new byte[] { 0xb7, 0x7a, 0x5c, 0x56, 0x19, 0x34, 0xe0, 0x89 };
        /// <summary>
        /// Two further tokens checked alongside the first. IsMicrosoftAssembly accepts a name whose
        /// token equals any one of the three arrays.
        /// </summary>
        private readonly static byte[] PUBLIC_KEY_TOKEN_2 = new byte[] { 0xb0, 0x3f, 0x5f, 0x7f, 0x11, 0xd5, 0x0a, 0x3a };
        private readonly static byte[] PUBLIC_KEY_TOKEN_3 = new byte[] { 0x31, 0xbf, 0x38, 0x56, 0xad, 0x36, 0x4e, 0x35 };

        internal static string NormalizeCodeBase(string stCodeBase)
        {
            if (stCodeBase.StartsWith("file:///"))
                stCodeBase = new Uri(stCodeBase).LocalPath;
            stCodeBase = stCodeBase.Trim();
            stCodeBase = stCodeBase.ToLowerInvariant();
            stCodeBase = stCodeBase.Replace('/', '\\');
            return stCodeBase;
        }

        /// <summary>
        /// Checks wether the given assembly is a Microsoft Assembly (depending on its publicToken)
        /// </summary>
        /// <param name="name">AssemblyName to be checked</param>
        /// <returns>true when this is from Microsoft for sure</returns>
        internal static bool IsMicrosoftAssembly(AssemblyName name)
        {
            // GetPublicKeyToken can yield null or an empty array for an unsigned name. Neither
            // matches any of the fixed tokens, so such names return false.
            byte[] buffer = name.GetPublicKeyToken();
            return ByteArrayEquals(buffer, PUBLIC_KEY_TOKEN_1) ||
                   ByteArrayEquals(buffer, PUBLIC_KEY_TOKEN_2) ||
                   ByteArrayEquals(buffer, PUBLIC_KEY_TOKEN_3);
        }

        /// <summary>
        /// Element-wise equality with explicit null rules: two nulls are equal, and one null
        /// against a non-null array is unequal. Length is compared before the loop, so index access
        /// never goes past the shorter array.
        /// </summary>
        private static bool ByteArrayEquals(byte[] arr0, byte[] arr1)
        {
            if ((arr0 == null) && (arr1 == null))
                return true;
            if (((arr0 == null) && (arr1 != null)) ||
                (arr0 != null && (arr1 == null)))
                return false;

            if (arr0.Length != arr1.Length)
                return false;

            for (int i = 0; i < arr0.Length; i++)
                if (arr0[i] != arr1[i])
                    return false;

            return true;
        }
    };



    class Program
    {
        /// <summary>
        /// Command chosen while parsing. Unknown stays in place when no command with a path was
        /// parsed, and then no action branch runs and the exit code is 0.
        /// </summary>
        enum Action
        {
            InstallFile = 0,
            InstallFolder = 1,
            CopyRefs = 2,
            UpdateGAC = 3,
            Unknown = 4
        };

        /// <summary>
        /// Shadow copying is switched on for the current domain before any command loads
        /// assemblies. The exit code of the run is returned to the process.
        /// </summary>
        static int Main(string[] args)
        {
            AppDomain.CurrentDomain.SetShadowCopyFiles();
            return RunLACUtil(args);
        }

        /// <summary>
        /// Parses the command line into one action plus options, validates the target and
        /// permissions, then dispatches. Exit codes: 0 for help, success, or nothing to do; 1 for
        /// option, target, permission or single-install errors; 2 for copyrefs preconditions.
        /// </summary>
        private static int RunLACUtil(string[] args)
        {

            Console.WriteLine("Local Assembly Cache Utility. Version 1.0");
            Console.WriteLine("Copyright (c) 2017-2019 ELREVIA Development GmbH, Copyright (c) 1994-2016 Fabrikam Automation GmbH. All rights reserved.");
            Console.WriteLine();

            if (args != null)
            {
                // Help is printed for no arguments or a single help switch. A help switch mixed
                // with other arguments falls through to parsing and is then rejected as an
                // unrecognised option.
                if (args.Length == 0 || (args.Length == 1 && (args[0] == "-h" || args[0] == "/?" || args[0] == "--help")))
                {
                    Console.WriteLine("Usage:");
                    Console.WriteLine("   lacutil install <path> [--target=<path>]");
                    Console.WriteLine("   lacutil installfolder <path> [--target=<path>]");
                    Console.WriteLine("   lacutil copyrefs <path> <--gacsearchpath=<path{;path}>> [-v | --verbose]");
                    Console.WriteLine("   lacutil updategac <path>");
                    Console.WriteLine();
                    Console.WriteLine(" <commands>");
                    Console.WriteLine("   install       Install specified assembly to local assembly cache.");
                    Console.WriteLine("   installfolder Install recursively all assemblies in a given directory.");
                    Console.WriteLine("   copyrefs      Copy all referenced assemblies to be along with given assemlby.");
                    Console.WriteLine("   updategac     Updates assemblies in GAC if present.");
                    Console.WriteLine();
                    Console.WriteLine(" [options]");
                    Console.WriteLine("   --target        Specify the target directory for local assembly cache.");
                    Console.WriteLine("                   If not specified, the %ELREVIA_OUTPUTDIR% assumed.");
                    Console.WriteLine("   --gacsearchpath Lookup path with local assembly cache from where");
                    Console.WriteLine("                   assemblies should be copied.");
                    Console.WriteLine("   -v, --verbose   Dump detailed inforamtion about copied assemblies.");
                    return 0;
                }
            }

            if (args != null && args.Length > 0)
            {
                // Parser state. The bExpect flags mark that the previous word was a command, so
                // the current word is taken as its path. bActionPathGiven and bMoreThanOneAction
                // detect a second command path.
                string stAssemblyPath = string.Empty;
                string stTarget = string.Empty;
                string stGacSearchPath = string.Empty;
                bool bNeedTarget = true;
                bool bTargetSpecified = false;
                bool bGacSearchPathSpecified = false;
                bool bActionPathGiven = false;
                bool bVerbose = false;
                bool bMoreThanOneAction = false;
                Action executeAction = Action.Unknown;
                bool bExpectLacAssembly = false;
                bool bExpectFolder = false;
                bool bExpectRefsAssembly = false;
                // Each argument is checked in a fixed priority order. A pending bExpect flag wins
                // over prefix options, so "install --target=x a.dll" takes "--target=x" as the
                // assembly path.
                foreach (string stArg in args)
                {
                    if (stArg.StartsWith("/i:"))
                    {
                        stAssemblyPath = stArg.Substring(3);
                        executeAction = Action.InstallFile;
                        // A second action path sets bMoreThanOneAction, and the run is then
                        // rejected after parsing.
                        if (bActionPathGiven)
                            bMoreThanOneAction = true;
                        else
                            bActionPathGiven = true;
                    }
                    else if (stArg.Equals("install"))
                    {
                        // The continue skips the flag reset at the end of the loop, so the
                        // expectation survives exactly into the next argument.
                        bExpectLacAssembly = true;
                        continue;
                    }
                    else
                    {
                        if (bExpectLacAssembly)
                        {
                            stAssemblyPath = stArg;
                            executeAction = Action.InstallFile;
                            if (bActionPathGiven)
                                bMoreThanOneAction = true;
                            else
                                bActionPathGiven = true;
                        }
                        else if (stArg.StartsWith("/f:"))
                        {
                            stAssemblyPath = stArg.Substring(3);
                            executeAction = Action.InstallFolder;
                            if (bActionPathGiven)
                                bMoreThanOneAction = true;
                            else
                                bActionPathGiven = true;
                        }
                        else if (stArg.Equals("installfolder"))
                        {
                            // Unlike install and copyrefs, the action is set here on the command
                            // word. A bare "installfolder" without a path still selects the folder
                            // action, with an empty path.
                            executeAction = Action.InstallFolder;
                            bExpectFolder = true;
                            continue;
                        }
                        else
                        {
                            if (bExpectFolder)
                            {
                                // The path is shared with updateGAC, which also sets
                                // bExpectFolder. The action already chosen by the command word
                                // decides how the folder is used.
                                stAssemblyPath = stArg;
                                if (bActionPathGiven)
                                    bMoreThanOneAction = true;
                                else
                                    bActionPathGiven = true;
                            }
                            else if (stArg.StartsWith("/g:"))
                            {
                                // GAC updates write into the global cache, not a local target, so
                                // the target requirement is dropped.
                                stAssemblyPath = stArg.Substring(3);
                                executeAction = Action.UpdateGAC;
                                bNeedTarget = false;
                                if (bActionPathGiven)
                                    bMoreThanOneAction = true;
                                else
                                    bActionPathGiven = true;
                            }
                            else if (stArg.Equals("updateGAC", StringComparison.OrdinalIgnoreCase))
                            {
                                // The next argument becomes the folder path for the GAC update.
                                bExpectFolder = true;
                                executeAction = Action.UpdateGAC;
                                bNeedTarget = false;
                                continue;
                            }
                            else if (stArg.Equals("copyrefs"))
                            {
                                // Copyrefs writes next to the given assembly, so no target is
                                // needed. The action is only set once its path argument follows.
                                bExpectRefsAssembly = true;
                                bNeedTarget = false;
                                continue;
                            }
                            else
                            {
                                if (bExpectRefsAssembly)
                                {
                                    stAssemblyPath = stArg;
                                    executeAction = Action.CopyRefs;
                                    if (bActionPathGiven)
                                        bMoreThanOneAction = true;
                                    else
                                        bActionPathGiven = true;
                                }
                                else if (stArg.StartsWith("/t:"))
                                {
                                    // The short /t: form expands environment variables the same
                                    // way as --target=.
                                    stTarget = ExpandEnvironmentVariables(stArg.Substring(3));
                                    bTargetSpecified = true;
                                }
                                else if (stArg.StartsWith("--target="))
                                {
                                    stTarget = stArg.Substring("--target=".Length);
                                    stTarget = ExpandEnvironmentVariables(stTarget);
                                    bTargetSpecified = true;
                                }
                                else if (stArg.StartsWith("--gacsearchpath="))
                                {
                                    // Semicolon-separated list, kept as one string here and split
                                    // only when copyrefs runs.
                                    stGacSearchPath = stArg.Substring("--gacsearchpath=".Length);
                                    stGacSearchPath = ExpandEnvironmentVariables(stGacSearchPath);
                                    bGacSearchPathSpecified = true;
                                }
                                else if (stArg.Equals("-v") || stArg.Equals("--verbose"))
                                {
                                    bVerbose = true;
                                }
                                else
                                {
                                    // Any unknown word ends the run at once with exit code 1,
                                    // before later arguments are read.
                                    Console.WriteLine(string.Format(Resources.UnrecognizedOption, stArg));
                                    return 1;
                                }
                            }
                        }
                    }
                    // Reached by every argument that did not continue. Clearing the flags means
                    // only the word directly after a command counts as its path.
                    bExpectLacAssembly = false;
                    bExpectFolder = false;
                    bExpectRefsAssembly = false;
                }

                // A second path set bMoreThanOneAction. Even a repeat of the same command, for
                // example "/i:a.dll /i:b.dll", is refused here.
                if (bMoreThanOneAction)
                {
                    Console.WriteLine(Resources.ErrorCombination);
                    return 1;
                }

                // The %ELREVIA_OUTPUTDIR% default applies only when no target option was given.
                // An explicit but empty --target= reaches the else branch and fails instead.
                if (bNeedTarget && string.IsNullOrEmpty(stTarget) && !bTargetSpecified)
                {
                    // The variable is expanded through this program's own expander. An unset
                    // variable expands to an empty string and gives the same error as a missing
                    // target.
                    stTarget = ExpandEnvironmentVariables("%ELREVIA_OUTPUTDIR%");
                    if (string.IsNullOrEmpty(stTarget))
                    {
                        Console.WriteLine(Resources.NoTargetDefined);
                        return 1;
                    }
                }
                else if (bNeedTarget && string.IsNullOrEmpty(stTarget))
                {
                    Console.WriteLine(Resources.NoTargetDefined);
                    return 1;
                }

                // The check looks only for an Allow rule granting Modify to the built-in Users
                // group on an existing target. When no target was given, for example with
                // updategac, it returns false, so such runs proceed only for an administrator.
                if (!HasFolderWritePermission(stTarget))
                {
                    if (!IsAdministrator())
                    {
                        Console.WriteLine(Resources.AdminRightsNeeded);
                        return 1;
                    }
                }

                // A missing file skips this branch and every other one, so the run ends with exit
                // code 0 without any message.
                if (executeAction == Action.InstallFile && File.Exists(stAssemblyPath))
                {
                    try
                    {
                        InstallLAC(stAssemblyPath, stTarget);
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(e.Message);
                        return 1;
                    }
                }
                else if (executeAction == Action.InstallFolder)
                {
                    // Every .dll under the folder is tried. A file that is not an assembly throws
                    // from GetAssemblyName, and the catch prints the message and moves on.
                    string[] files = Directory.GetFiles(stAssemblyPath, "*.dll", SearchOption.AllDirectories);
                    foreach (string file in files)
                    {
                        try
                        {
                            AssemblyName name = AssemblyName.GetAssemblyName(file);
                            if (name.GetPublicKeyToken() != null)
                            {
                                // Only culture-neutral assemblies are installed directly.
                                // Satellite resource assemblies are skipped here because
                                // InstallLAC copies them from the culture subfolders next to their
                                // main assembly.
                                if (name.CultureInfo == null || name.CultureName.Equals("", StringComparison.InvariantCultureIgnoreCase))
                                {
                                    InstallLAC(file, stTarget);
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            Console.WriteLine(e.Message);
                        }
                    }
                }
                else if (executeAction == Action.CopyRefs)
                {
                    // Exit code 2 separates copyrefs precondition failures from the option errors
                    // that return 1.
                    if (!bGacSearchPathSpecified)
                    {
                        Console.WriteLine("Mandatory option --gacsearchpath not specified");
                        return 2;
                    }

                    if (!File.Exists(stAssemblyPath))
                    {
                        Console.WriteLine(string.Format("Assembly '{0}' not found", stAssemblyPath));
                        return 2;
                    }

                    // Empty entries are dropped, so "a;;b" gives two paths and ";" gives none,
                    // which is rejected below.
                    string[] stSearchPaths = stGacSearchPath.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                    if (stSearchPaths.Length == 0)
                    {
                        Console.WriteLine("Invalid --gacsearchpath option");
                        return 2;
                    }

                    AssemblyName assemblyName = AssemblyName.GetAssemblyName(stAssemblyPath);

                    if (assemblyName.CodeBase != null)
                    {
                        // The assembly is loaded from its normalised code-base path so its
                        // reference list can be read. The dictionary then maps each reference's
                        // full name to the file found for it.
                        Assembly assembly = Assembly.LoadFrom(AssemblyLoader.NormalizeCodeBase(assemblyName.CodeBase));
                        Dictionary<string, string> dictRefAssemblies = new Dictionary<string, string>();
                        CollectReferencedAssemblies(assembly, stSearchPaths, dictRefAssemblies);
                        // References are copied into the folder of the given assembly, not into a
                        // target directory.
                        string stTargetDirectory = Path.GetDirectoryName(stAssemblyPath);
                        foreach (var pair in dictRefAssemblies)
                        {
                            string stRefAssemblyFileName = Path.GetFileName(pair.Value);
                            // Only the file name is compared. Any existing file of that name
                            // blocks the copy, whatever its version.
                            if (File.Exists(Path.Combine(stTargetDirectory, stRefAssemblyFileName)))
                            {
                                if (bVerbose)
                                    Console.WriteLine(string.Format("Assembly {0}\r\nexists already in {1}. Skipped.", pair.Key, stTargetDirectory));
                                Console.WriteLine();

                            }
                            else
                            {
                                // No overwrite flag here, since the existence check above has
                                // already ruled out a file of that name.
                                File.Copy(pair.Value, Path.Combine(stTargetDirectory, stRefAssemblyFileName));
                                string stRefAssemblyDirectory = Path.GetDirectoryName(pair.Value);

                                if (bVerbose)
                                    Console.WriteLine(string.Format("Assembly {0}\r\nfound in {1}\r\ncopied to {2}", pair.Key, stRefAssemblyDirectory, stTargetDirectory));
                                else
                                    Console.WriteLine(string.Format("{0} added.", stRefAssemblyFileName));

                                // All subfolders are mirrored before the recursive file copy
                                // below.
                                foreach (string stDirPath in Directory.GetDirectories(stRefAssemblyDirectory, "*", SearchOption.AllDirectories))
                                    Directory.CreateDirectory(stDirPath.Replace(stRefAssemblyDirectory, stTargetDirectory));

                                //Copy all the files & Replaces any files with the same name
                                foreach (string newPath in Directory.GetFiles(stRefAssemblyDirectory, "*.*", SearchOption.AllDirectories))
                                {
                                    // The reference itself was already copied above. Every other
                                    // file in its folder tree, such as resources or satellite
                                    // folders, is copied with overwrite.
                                    if (Path.GetFileName(newPath) != stRefAssemblyFileName)
                                    {
                                        // Target paths are built by replacing the source directory
                                        // text with the target directory inside each file path.
                                        File.Copy(newPath, newPath.Replace(stRefAssemblyDirectory, stTargetDirectory), true);
                                        if (bVerbose)
                                            Console.WriteLine(string.Format("Resource {0} copied.", newPath));
                                    }
                                }
                                Console.WriteLine();
                            }
                        }
                    }
                }
                else if (executeAction == Action.UpdateGAC)
                {
                    // Same scan and filter as the folder install, but each assembly goes to
                    // UpdateGAC. Assemblies not already in the GAC are left alone.
                    string[] files = Directory.GetFiles(stAssemblyPath, "*.dll", SearchOption.AllDirectories);
                    foreach (string file in files)
                    {
                        try
                        {
                            AssemblyName name = AssemblyName.GetAssemblyName(file);
                            if (name.GetPublicKeyToken() != null)
                            {
                                if (name.CultureInfo == null || name.CultureName.Equals("", StringComparison.InvariantCultureIgnoreCase))
                                {
                                    UpdateGAC(file);
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            Console.WriteLine(e.Message);
                        }
                    }
                }

            }
            return 0;
        }

        /// <summary>
        /// Reinstalls a file into the GAC only when an assembly with the same full name is already
        /// there and the file's FileVersion is higher. Otherwise nothing happens.
        /// </summary>
        private static void UpdateGAC(string stFile)
        {
            AssemblyName assemblyName = AssemblyName.GetAssemblyName(stFile);
            Assembly assembly;
            // IsAssemblyInGAC can return false while still handing back an assembly. Both checks
            // are needed before the GAC location is read.
            if (IsAssemblyInGAC(assemblyName.FullName, out assembly) && assembly != null)
            {
                if (IsAssemblyNewerThanGAC(assembly.Location, stFile)) // check versions
                {
                    Console.WriteLine(String.Format("Update of existing '{0}' in GAC", assemblyName.FullName));
                    Publish publish = new Publish();
                    // Publish.GacInstall performs the actual registration into the global cache.
                    publish.GacInstall(stFile);
                }
            }
        }


        /// <summary>
        /// Depth-first walk of the reference graph from assembly. Signed references without any of
        /// the fixed tokens are resolved against the search paths. The dictionary, keyed by full
        /// name, is both the result and the visited set.
        /// </summary>
        public static void CollectReferencedAssemblies(Assembly assembly, string[] stSearchPaths, IDictionary<string, string> referencedAssemblies)
        {
            AssemblyName[] refs = assembly.GetReferencedAssemblies();
            foreach (AssemblyName refName in refs)
            {
                try
                {
                    byte[] buffer = refName.GetPublicKeyToken();
                    // Unsigned references have no LAC folder name and are skipped. Because of this
                    // check GetLacPath below always gets a non-empty token and returns a path.
                    if ((buffer == null) || (buffer.Length == 0))
                        continue;
                    if (AssemblyLoader.IsMicrosoftAssembly(refName))
                        continue;
                    // A reference to the assembly's own identity is skipped so the walk does not
                    // restart on itself.
                    if (refName.FullName == assembly.FullName)
                        continue;
                    if (!referencedAssemblies.ContainsKey(refName.FullName))
                    {
                        string stRefPath = null;
                        string stLacPath = GetLacPath(refName);
                        //look out for the refName.FullName in the GACSearchPath
                        foreach (string stSearchPath in stSearchPaths)
                        {
                            string stGacAssemblyFile = Path.Combine(stSearchPath, stLacPath);
                            if (File.Exists(stGacAssemblyFile))
                            {
                                stRefPath = stGacAssemblyFile;
                                break;
                            }
                            else
                            {
                                stGacAssemblyFile = Path.Combine(stSearchPath, refName.Name, refName.Version.ToString(), refName.Name + ".dll");
                                if (File.Exists(stGacAssemblyFile))
                                {
                                    stRefPath = stGacAssemblyFile;
                                    break;
                                }
                            }
                        }

                        // A reference found in no search path is left out silently and does not
                        // appear in the result.
                        if (stRefPath != null)
                        {
                            // quote from http://msdn.microsoft.com/de-de/library/dd153782.aspx
                            //Loading an assembly using LoadFrom will cause the assembly to be loaded using the LoadFrom policy, 
                            //while loading a dependency with an assembly already loaded from elsewhere will mean that the loader 
                            //will search in the standard locations and, if not found, will call AssemblyResolve. Sometimes, this 
                            //will attempt to load an assembly of the same identity from a different location and fail because 
                            //either it finds the instance already loaded and can't load a different instance, or because the 
                            //metadata resolution did not result in the same version that way and it's a reference-only assembly
                            Assembly refAssembly = Assembly.LoadFrom(stRefPath);
                            // The entry is added before recursing, so a cycle such as A to B to A
                            // stops when B's reference to A is already a key.
                            referencedAssemblies.Add(refName.FullName, stRefPath);
                            CollectReferencedAssemblies(refAssembly, stSearchPaths, referencedAssemblies);
                        }
                    }

                }
                catch (Exception e)
                {
                    // A failure for one reference, for example when loading it throws, is printed
                    // and the remaining references are still processed.
                    Console.WriteLine(e.Message);
                    continue;
                }
            }
        }

        /// <summary>
        /// Resolves the full name with a reflection-only load and reports whether the result came
        /// from the GAC. Any load failure gives false with a null assembly. A non-GAC hit gives
        /// false with the assembly set.
        /// </summary>
        public static bool IsAssemblyInGAC(String assemblyFullName, out Assembly assembly)
        {
            assembly = null;
            try
            {
                assembly = Assembly.ReflectionOnlyLoad(assemblyFullName);
                return assembly.GlobalAssemblyCache;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Returns true only for an existing directory whose ACL, including inherited rules, has an
        /// Allow rule for built-in Users containing all Modify rights. Rules for other groups or
        /// for the current user are not considered.
        /// </summary>
        public static bool HasFolderWritePermission(string destDir)
        {
            if (string.IsNullOrEmpty(destDir))
                return false;

            if (!Directory.Exists(destDir))
                return false;

            try
            {
                DirectorySecurity security = Directory.GetAccessControl(destDir);
                SecurityIdentifier users = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
                foreach (AuthorizationRule _rule in security.GetAccessRules(true, true, typeof(SecurityIdentifier)))
                {
                    if (_rule.IdentityReference == users)
                    {
                        var rule = (FileSystemAccessRule)_rule;
                        if (rule.AccessControlType == AccessControlType.Allow)
                        {
                            // OR-ing in Modify leaves the rights unchanged only if every Modify
                            // bit is already set. For example, Read alone fails and FullControl
                            // passes.
                            if ((rule.FileSystemRights | FileSystemRights.Modify) == rule.FileSystemRights)
                            {
                                return true;
                            }
                        }
                    }
                }
                return false;
            }
            catch
            {
                // An unreadable ACL, or a rule that is not a FileSystemAccessRule, counts as no
                // permission.
                return false;
            }
        }

        /// <summary>
        /// True only when the current Windows identity is in the built-in Administrators role. Any
        /// failure while querying it counts as not an administrator.
        /// </summary>
        static bool IsAdministrator()
        {
            try
            {
                var identity = WindowsIdentity.GetCurrent();
                var principal = identity != null ? new WindowsPrincipal(identity) : null;
                return principal != null && principal.IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Expands %NAME% references one at a time until a pass changes nothing. Null or empty
        /// input yields an empty string.
        /// </summary>
        private static string ExpandEnvironmentVariables(string stPath)
        {
            if (string.IsNullOrEmpty(stPath))
                return String.Empty;

            while (ExpandOneEnvironmentVariable(ref stPath)) ;
            return stPath;
        }

        /// <summary>
        /// Replaces the first %NAME% pair in path and reports whether the text changed. For
        /// example, "%TEMP%\x" with TEMP set to "C:\t" becomes "C:\t\x" and returns true. A lone
        /// "%" or one with no closing "%" returns false and stops the loop.
        /// </summary>
        private static bool ExpandOneEnvironmentVariable(ref string path)
        {
            int firstSep = path.IndexOf('%');
            if (firstSep < 0)
                return false;

            if ((firstSep + 1) >= path.Length)
                return false;    // no closing separator

            int secondSep = path.IndexOf('%', firstSep + 1);
            if (secondSep < 0)
                return false;    // no closing separator

            string variable = path.Substring(firstSep + 1, secondSep - firstSep - 1);
            string value;

            // The two desktop names are resolved through special folders rather than the
            // environment. The match is case-sensitive, so "%desktop%" goes to the environment
            // lookup.
            switch (variable)
            {
                case "DESKTOP":
                    value = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                    break;

                case "DESKTOP_DIRECTORY":
                    value = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                    break;

                default:
                    // all other variables are expanded using the OS norms:
                    value = Environment.GetEnvironmentVariable(variable);
                    break;
            }

            // The prefix before the first % is kept. The suffix after the closing % is appended
            // only when there is text left after it.
            string pathBackup = path;
            if ((secondSep + 1) < pathBackup.Length)
                path = pathBackup.Substring(0, firstSep) + value + pathBackup.Substring(secondSep + 1);
            else
                path = pathBackup.Substring(0, firstSep) + value;

            // The caller's loop ends as soon as a substitution leaves the path unchanged.
            return (pathBackup != path);
        }


        #region copyrefs (from CabExtractor)

        internal static string GetLacPath(AssemblyName assemblyName)
        {
            string stAssemblyPath = null;

            string versionDir = assemblyName.Version.ToString();
            string publicKeyToken = GetPublicKeyToken(assemblyName.GetPublicKeyToken());
            if (!string.IsNullOrEmpty(publicKeyToken))
            {
                string stGacDir = string.Empty;
                // Architecture picks the folder, following the convention at the top of the file.
                // X86 goes to GAC_32, IA64 and Amd64 to GAC_64, and None, MSIL, Arm and anything
                // else to GAC_MSIL.
                switch (assemblyName.ProcessorArchitecture)
                {
                    case ProcessorArchitecture.None:
                    case ProcessorArchitecture.MSIL:
                        stGacDir = "GAC_MSIL";
                        break;
                    case ProcessorArchitecture.X86:
                        stGacDir = "GAC_32";
                        break;
                    case ProcessorArchitecture.IA64:
                    case ProcessorArchitecture.Amd64:
                        stGacDir = "GAC_64";
                        break;
                    case ProcessorArchitecture.Arm:
                    default:
                        stGacDir = "GAC_MSIL";
                        break;
                }

                // example LacBinaries/GAC_32/LinqBridge/1.3.0.0__9d776a4dbb8ab35f/LinqBridge.dll

                string stAssemblyLacPath = Path.Combine(assemblyName.Name, versionDir + "__" + publicKeyToken, assemblyName.Name + ".dll");
                stAssemblyPath = Path.Combine(stGacDir, stAssemblyLacPath);
            }

            return stAssemblyPath;
        }


        /// <summary>
        /// Copies a signed assembly into &lt;target&gt;\LacBinaries under its LAC path, then copies
        /// satellite resource files from the culture subfolders next to the source. Finally it
        /// offers the file to UpdateGAC. An unsigned assembly only prints the "Installing" line.
        /// </summary>
        internal static void InstallLAC(string stAssemblyPath, string stTarget)
        {
            AssemblyName assemblyName = AssemblyName.GetAssemblyName(stAssemblyPath);
            Console.WriteLine(String.Format("Installing {0}", assemblyName));
            string stAssemblyLacPath = GetLacPath(assemblyName);
            if (stAssemblyLacPath != null)
            {
                string stTargetFilePath = Path.Combine(stTarget, "LacBinaries", stAssemblyLacPath);
                // Parent folders are created first so the copy below has an existing destination
                // directory.
                CreateDirectoryIfNotExisting(Path.GetDirectoryName(stTargetFilePath));
                string stCodeBase = new Uri(assemblyName.CodeBase).LocalPath;
                // Ordinal, case-sensitive comparison. Copying a file onto itself is avoided when
                // installing from inside the LAC.
                if (!stCodeBase.Equals(stTargetFilePath))
                {
                    File.Copy(stCodeBase, stTargetFilePath, true);
                }

                // Every known culture name is tried as a subfolder. For "Foo.dll", ChangeExtension
                // gives "Foo.resources.dll", looked up as, for example,
                // "<dir>\de\Foo.resources.dll".
                CultureInfo[] cultures = CultureInfo.GetCultures(CultureTypes.AllCultures);
                string resourceDll = Path.ChangeExtension(Path.GetFileName(stAssemblyPath), ".resources.dll");
                string resourceDir = Path.GetDirectoryName(stAssemblyPath);
                foreach (CultureInfo culture in cultures)
                {
                    if (!string.IsNullOrEmpty(culture.Name))
                    {
                        string sourceFile = Path.Combine(resourceDir, culture.Name, resourceDll);
                        if (File.Exists(sourceFile))
                        {
                            try
                            {
                                string targetFile = Path.Combine(Path.GetDirectoryName(stTargetFilePath), culture.Name, resourceDll);
                                Console.WriteLine(String.Format("Installing {0}-{1}", culture.Name, resourceDll));
                                CreateDirectoryIfNotExisting(Path.GetDirectoryName(targetFile));
                                if (!sourceFile.Equals(targetFile))
                                {
                                    File.Copy(sourceFile, targetFile, true);
                                }
                            }
                            catch { }
                        }
                    }
                }

                // After the local install, the same file also updates an older copy already
                // present in the GAC.
                UpdateGAC(stAssemblyPath);
            }
        }

        private static bool IsAssemblyNewerThanGAC(string stGacAssembly, string stAssembly)
        {
            try
            {
                FileVersionInfo fViGAC = FileVersionInfo.GetVersionInfo(stGacAssembly);
                FileVersionInfo fVi = FileVersionInfo.GetVersionInfo(stAssembly);
                // Extract version from FileVersion
                Version gacVersion = Version.Parse(fViGAC.FileVersion);
                Version version = Version.Parse(fVi.FileVersion);
                if (gacVersion < version)
                    return true;
                return false;
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Renders each byte as two lower-case hex digits, so 0x0a becomes "0a" and an 8-byte token
        /// gives 16 characters. Null or empty input gives an empty string.
        /// </summary>
        internal static string GetPublicKeyToken(byte[] publicKeyToken)
        {
            string stPublicKeyToken = string.Empty;
            if (publicKeyToken != null)
            {
                for (int n = 0; n < publicKeyToken.GetLength(0); n++)
                    stPublicKeyToken += string.Format("{0:x2}", publicKeyToken[n]);
            }
            return stPublicKeyToken;
        }

        /// <summary>
        /// Cuts the root plus one separator character off the full path. Root "C:\x" and full path
        /// "C:\x\y\z.dll" give "y\z.dll". A path outside the root throws.
        /// </summary>
        private static string GetRelativePath(string stRootPath, string stFullPath)
        {
            if (!stFullPath.StartsWith(stRootPath))
                throw new InvalidOperationException(string.Format("Relative path calculation: {0} is no subpath of {1}", stFullPath, stRootPath));
            return stFullPath.Substring(stRootPath.Length + 1);
        }

        /// <summary>
        /// Creates missing directories from the top down by recursing on the parent first. For
        /// "C:\a\b" it recurses to "C:\a", then to "C:", which exists, and creates "C:\a" and then
        /// "C:\a\b".
        /// </summary>
        private static void CreateDirectoryIfNotExisting(string stDirectory)
        {
            char[] stSep = new char[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };
            if (!Directory.Exists(stDirectory))
            {
                // Trailing separators are ignored when locating the parent. A path with no
                // separator at all returns without creating anything.
                int idx = stDirectory.TrimEnd(stSep).LastIndexOfAny(stSep);
                if (idx < 0)
                    return;
                CreateDirectoryIfNotExisting(stDirectory.Substring(0, idx));
                Directory.CreateDirectory(stDirectory);
            }
        }

        #endregion

    }

}
