/*
 * Replaces the log4net.dll in every folder of a plugin tree under the local application data
 * folder with the copy in the current working directory, and adds a log4net binding redirect to
 * each folder's .config files. Main hands the root to ListFiles, which walks the tree depth first
 * and calls Patch on each folder. A failed Patch stops the whole run through EndPatch with exit
 * code 1. Reaching the end of Main means every folder visited was patched.
 */
using System;
using System.IO;
using System.Linq;

namespace ZALLELOR.Patch.Log4net
{
    internal class Program
    {
        private static string InstallPath = string.Empty;

        private static void Main(string[] args)
        {
            var DocuwarePlugins = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Maileva", "Plugins");

            // The walk is recursive by default, so every folder below this root is visited as well
            // as the root.
            ListFiles(DocuwarePlugins);

            EndPatch("Patch appliqué. Appuyer sur une touche pour quitter!");
        }

        private static void ListFiles(string Directory, bool RecursivePath = true)
        {
            var d = new DirectoryInfo(Directory);

            try
            {
                // Exceptions that escape Patch, such as from listing files in a folder that does
                // not exist, are caught below and skip this folder and its whole subtree. A false
                // return exits the process instead.
                if (!Patch(d))
                {
                    EndPatch($"Veuillez essayer de lancer le programme en tant qu'administrateur.{Environment.NewLine} " +
                        "Appuyer sur une touche pour quitter!", 1);
                }
            }
            catch (Exception)
            {
                return;
            }

            if (RecursivePath)
            {
                var subDirectory = d.GetDirectories();
                foreach (var directorie in subDirectory)
                {
                    // RecursivePath is not passed on, so subfolders use the default of true.
                    ListFiles(directorie.FullName);
                }

            }
        }

        /// <summary>
        /// This method will path (.Net framework config)
        /// </summary>
        /// <param name="FacilydocPath"></param>
        /// <returns>[True] if the patch success, else [False]</returns>
        private static bool Patch(DirectoryInfo FacilydocPath)
        {
            try
            {
                // The replacement DLL is read from the working directory, not from the
                // executable's folder.
                string NewDllPath = Path.Combine(Directory.GetCurrentDirectory(), "log4net.dll");
                string OldLog4NetDLL = Path.Combine(FacilydocPath.FullName, "log4net.dll");
                // A DLL is copied only over one that already exists in the folder. Folders without
                // log4net.dll still have their config files patched.
                if (File.Exists(OldLog4NetDLL))
                {
                    File.Copy(NewDllPath, OldLog4NetDLL, true);
                }
            }
            catch (Exception)
            {
                return false;
            }


            // Only files directly in this folder are matched, with a case-sensitive extension
            // test, so a file ending in ".CONFIG" is skipped.
            var files = new DirectoryInfo(FacilydocPath.FullName).GetFiles()
                                                                .Where(file => file.Extension == ".config")
                                                                .OrderBy(file => file.Name);

            foreach (var file in files)
            {
                try
                {
                    Console.Write($"Patch fichier {file.FullName} {Environment.NewLine}");
                    var ContentFile = File.ReadAllText(file.FullName);
                    var ContentReplaced = string.Empty;

                    //test if the file is already patched, if Yes pass to the next file
                    if (ContentFile.Contains("<!--PATCH v2018-1285-->"))
                    {
                        continue;
                    }

                    if (ContentFile.Contains("</assemblyBinding>"))
                    {
                        // Replace acts on every closing assemblyBinding tag, so a file with two
                        // binding sections gets the redirect block in each.
                        ContentReplaced = ContentFile.Replace("</assemblyBinding>", @"<!--PATCH v2018-1285-->
                        <dependentAssembly>
                        <assemblyIdentity name = ""log4net"" publicKeyToken = ""669e0ddf0bb1aa2a"" culture = ""neutral"" />
                        <bindingRedirect oldVersion = ""0.0.0.0 - 2.0.15.0"" newVersion = ""2.0.15.0"" />
                        </dependentAssembly>
                        </assemblyBinding>");
                    }

                    else
                    {
                        // With no existing binding section, a binding block is added to the runtime
                        // section, which is first added before the closing configuration tag if the
                        // file has none. If neither tag is present, the text is written back unchanged.
                        if (!ContentFile.Contains("</runtime>"))
                        {
                            ContentFile = ContentFile.Replace("</configuration>", "<runtime></runtime></configuration>");
                        }

                        ContentReplaced = ContentFile.Replace(@"</runtime>", @"
                        <assemblyBinding xmlns = ""urn:schemas-microsoft-com:asm.v1"">
                            <!--PATCH v2018-1285-->
                            <dependentAssembly>
                                <assemblyIdentity name = ""log4net"" publicKeyToken = ""669e0ddf0bb1aa2a"" culture = ""neutral"" />
                                <bindingRedirect oldVersion = ""0.0.0.0 - 2.0.15.0"" newVersion = ""2.0.15.0"" />
                            </dependentAssembly>
                        </assemblyBinding>
                        </runtime>");
                    }


                    File.WriteAllText(file.FullName, ContentReplaced);
                }
                catch (Exception)
                {
                    // One unreadable or unwritable config file makes the whole folder count as
                    // failed, even if earlier files were already rewritten.
                    return false;
                }
            }

            return true;
        }

        private static void EndPatch(string Message, int ExitCode = 0)
        {
            Console.Write(Message);
            // Waiting for a key keeps the console window open so the message can be read before
            // the process ends.
            Console.ReadKey();
            // Exits with code 0 on success and 1 after the administrator prompt.
            Environment.Exit(ExitCode);
        }
    }
}
