// Pack tool: makes the program's compound data packages, the customer package (data\logo.bcf)
// and the device packages (devices\*.eec), from a folder of source files. It uses the program's
// own package code (ZipCompoundDataProvider and ACompoundDataProvider, compiled here as links)
// and the passwords that code holds, read by reflection, so a package it makes is one the
// program can open. After saving it loads the package back with the program's own Load and
// checks it the way the program reads it.
//
//   dotnet run --project data/pack -- customer data/logo data/logo.bcf
//   dotnet run --project data/pack -- device data/devices/EE31DEV data/devices/EE31DEV.eec
//   dotnet run --project data/pack -- list customer|device <package>
//
// Entry names are the files' paths relative to the source folder with backslashes
// ("languages\Culture_en-US.xaml", "forms\page.xml", "images\icon.png"), as the program's name
// patterns expect. Every file of the folder goes in. The program stamps each entry with the time
// of saving, so packing the same sources twice gives different bytes.
// Exit codes: 0 done, 1 the package fails a check, 2 wrong arguments or unreadable input.

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using milador.evvodor.loaddata.fileloaders;

namespace milador.evvodor.pack
{
    internal static class Program
    {
        private const string Usage =
            "usage: Pack customer|device <sourceFolder> <outFile>\n" +
            "       Pack list customer|device <package>";

        private static int Main(string[] args)
        {
            try
            {
                if (args.Length == 3 && args[0] == "list" && isKind(args[1]))
                {
                    return list(args[1], new FileInfo(args[2]));
                }
                if (args.Length == 3 && isKind(args[0]))
                {
                    return pack(args[0], new DirectoryInfo(args[1]), new FileInfo(args[2]));
                }
                Console.Error.WriteLine(Usage);
                return 2;
            }
            catch (IOException ex)
            {
                Console.Error.WriteLine("error: " + ex.Message);
                return 2;
            }
            catch (UnauthorizedAccessException ex)
            {
                Console.Error.WriteLine("error: " + ex.Message);
                return 2;
            }
            catch (ICSharpCode.SharpZipLib.SharpZipBaseException ex)
            {
                // Load with the password of the other kind, or no package at all.
                Console.Error.WriteLine("error: the program's Load cannot open the package as " + (args[0] == "list" ? args[1] : args[0]) + " data: " + ex.Message);
                return 1;
            }
        }

        private static bool isKind(string kind)
        {
            return kind == "customer" || kind == "device";
        }

        /// <summary>
        /// The password the program opens this kind of package with: the private static field of
        /// ACompoundDataProvider that LoadFromCustomerData / LoadFromDeviceData pass to Load.
        /// </summary>
        private static string password(string kind)
        {
            string fieldName = kind == "customer" ? "_passwordCustomerData" : "_passwordDeviceData";
            FieldInfo field = typeof(ACompoundDataProvider).GetField(fieldName, BindingFlags.NonPublic | BindingFlags.Static);
            if (field == null)
            {
                throw new MissingFieldException(typeof(ACompoundDataProvider).FullName, fieldName);
            }
            return (string)field.GetValue(null);
        }

        private static void load(ACompoundDataProvider provider, string kind, FileInfo package)
        {
            if (kind == "customer")
            {
                provider.LoadFromCustomerData(package);
            }
            else
            {
                provider.LoadFromDeviceData(package);
            }
        }

        private static int pack(string kind, DirectoryInfo source, FileInfo outFile)
        {
            if (!source.Exists)
            {
                Console.Error.WriteLine("error: no folder " + source.FullName);
                return 2;
            }

            // Entry name -> file. Sorted so the entries always come in the same order.
            SortedDictionary<string, FileInfo> files = new SortedDictionary<string, FileInfo>(StringComparer.Ordinal);
            foreach (FileInfo file in source.GetFiles("*", SearchOption.AllDirectories))
            {
                string relative = Path.GetRelativePath(source.FullName, file.FullName);
                files.Add(relative.Replace(Path.DirectorySeparatorChar, '\\').Replace('/', '\\'), file);
            }
            if (files.Count == 0)
            {
                Console.Error.WriteLine("error: " + source.FullName + " holds no file");
                return 2;
            }

            ZipCompoundDataProvider provider = new ZipCompoundDataProvider();
            foreach (KeyValuePair<string, FileInfo> entry in files)
            {
                provider.SetDataByName(entry.Key, File.ReadAllBytes(entry.Value.FullName));
            }

            if (outFile.Directory != null && !outFile.Directory.Exists)
            {
                outFile.Directory.Create();
            }
            provider.Save(outFile, password(kind));
            outFile.Refresh();
            Console.WriteLine("wrote " + outFile.FullName + " (" + outFile.Length + " bytes, " + files.Count + " entries)");

            // Read it back the way the program does and compare with the sources.
            ZipCompoundDataProvider check = new ZipCompoundDataProvider();
            load(check, kind, outFile);
            List<string> problems = new List<string>();
            foreach (KeyValuePair<string, FileInfo> entry in files)
            {
                byte[] data = check.DataByName(entry.Key);
                if (data == null)
                {
                    problems.Add("entry '" + entry.Key + "' is not in the package under that name");
                }
                else if (!data.SequenceEqual(File.ReadAllBytes(entry.Value.FullName)))
                {
                    problems.Add("entry '" + entry.Key + "' differs from " + entry.Value.FullName);
                }
            }
            foreach (string name in check.InternalFilenames.Where(n => !files.ContainsKey(n)))
            {
                problems.Add("unexpected entry '" + name + "': the program's Save changed the name (SharpZipLib's"
                    + " ZipOutputStream writes '\\' as '/' unless ZipCompoundDataProvider.aSave sets NameTransform = null)");
            }
            problems.AddRange(kind == "customer" ? checkCustomer(check) : checkDevice(check, outFile));
            return report(check, problems);
        }

        private static int list(string kind, FileInfo package)
        {
            if (!package.Exists)
            {
                Console.Error.WriteLine("error: no file " + package.FullName);
                return 2;
            }
            ZipCompoundDataProvider provider = new ZipCompoundDataProvider();
            load(provider, kind, package);
            List<string> problems = kind == "customer" ? checkCustomer(provider) : checkDevice(provider, package);
            return report(provider, problems);
        }

        private static int report(ACompoundDataProvider provider, List<string> problems)
        {
            Console.WriteLine("entries (loaded with the program's own Load):");
            foreach (string name in provider.InternalFilenames.OrderBy(n => n, StringComparer.Ordinal))
            {
                Console.WriteLine("  " + name + "  " + provider.DataByName(name).Length + " bytes");
            }
            foreach (string problem in problems)
            {
                Console.Error.WriteLine("check failed: " + problem);
            }
            Console.WriteLine(problems.Count == 0 ? "package ok" : problems.Count + " check(s) failed");
            return problems.Count == 0 ? 0 : 1;
        }

        /// <summary>
        /// What AppModel.LoadCustomerResources and ImageProvider read: without
        /// CustomerResources.xaml, splashscreen.png and icon.ico the start leaves the splash image
        /// unset; the six header images are optional.
        /// </summary>
        private static List<string> checkCustomer(ACompoundDataProvider provider)
        {
            List<string> problems = new List<string>();
            foreach (string name in new[] { "CustomerResources.xaml", "splashscreen.png", "icon.ico" })
            {
                if (isEmpty(provider.DataByName(name)))
                {
                    problems.Add("no " + name + " (the program then starts without splash screen and icon)");
                }
            }
            foreach (string name in new[] { "left.png", "stretch.png", "right.png", "backgroundleft.png", "backgroundstretch.png", "backgroundright.png" })
            {
                if (isEmpty(provider.DataByName(name)))
                {
                    Console.WriteLine("note: no " + name + " (the logo header leaves that image empty)");
                }
            }
            foreach (string name in provider.InternalFilenames.Where(n => n.StartsWith("CustomerResources_")))
            {
                // AppModel takes the language code as: name.Split('_')[1].Split('.')[0]
                Console.WriteLine("customer strings for " + name.Split('_')[1].Split('.')[0] + ": " + name);
            }
            return problems;
        }

        /// <summary>
        /// What ConfigLoader reads: description.xml (through FillConfigInfo, as at a directory
        /// scan), the mandatory en-US dictionary, forms\*.xml and images\icon.png.
        /// </summary>
        private static List<string> checkDevice(ACompoundDataProvider provider, FileInfo package)
        {
            List<string> problems = new List<string>();
            ConfigInfo info = new ConfigInfo(package, null);
            try
            {
                provider.FillConfigInfo(info);
            }
            catch (Exception ex)
            {
                problems.Add("FillConfigInfo failed: " + ex.Message);
                return problems;
            }
            if (string.IsNullOrEmpty(info.ProductId))
            {
                problems.Add("description.xml gives no ProductId");
            }
            Console.WriteLine("ProductId " + info.ProductId + ", ProtocolId " + info.ProtocolId + ", PCS10 " + info.PCS10);
            foreach (KeyValuePair<string, string> dictionary in info.DeviceDictionaries)
            {
                Console.WriteLine("dictionary " + dictionary.Key + ": " + dictionary.Value);
            }
            if (!info.DeviceDictionaries.ContainsKey("en-US"))
            {
                problems.Add("no languages\\Culture_en-US.xaml (ConfigLoader.ReadConfigfile throws without it)");
            }
            // The same pattern ConfigLoader uses for the forms.
            IList<string> forms = provider.GetInternalFilenamesByRegexp(@"forms\\.*\.xml");
            foreach (string form in forms)
            {
                Console.WriteLine("form: " + form);
            }
            if (forms.Count == 0)
            {
                Console.WriteLine("note: no forms\\*.xml (the device gets no pages)");
            }
            if (isEmpty(provider.DataByName(@"images\icon.png")))
            {
                Console.WriteLine("note: no images\\icon.png (the device has no picture)");
            }
            foreach (string name in provider.InternalFilenames.Where(n => n.StartsWith(@"images\") && n != n.ToLowerInvariant()))
            {
                problems.Add("image name '" + name + "' is not lower case (ConfigLoader looks images up in lower case)");
            }
            return problems;
        }

        private static bool isEmpty(byte[] data)
        {
            return data == null || data.Length == 0;
        }
    }
}
