/*
 * Rebuilds the all-users desktop and Start menu shortcuts of an application installed under
 * %ProgramFiles%. Main checks that the application folder exists, waits for a Y key, then runs
 * three routines in a fixed order: the portal link, the desktop links and the Start menu links.
 * Each routine finds the common folders through SHGetFolderPath. It deletes every .lnk there whose
 * working directory is at or below a given folder, as judged by IsShortcutWorkingDirectory and
 * IsTargetSame, and then writes new shortcuts through the WSH COM object. Any exception ends the
 * run, and Main prints its message.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using IWshRuntimeLibrary;

namespace RecreateShortcuts
{
    class Program
    {
        /// <summary>
        /// P/Invoke to the shell API, which returns an HRESULT and writes the folder path into the
        /// caller's StringBuilder, sized here to 260 characters (MAX_PATH).
        /// </summary>
        [DllImport("shell32.dll")]
        private static extern int SHGetFolderPath(
            IntPtr hwndOwner,     // parent window handle
            int nFolder,          // CSIDL identifier, shown below
            IntPtr hToken,        // access token
            uint dwFlags,         // flags for file type
            StringBuilder pszPath // return path
            );

        public static string GetCommonStartMenuFolder()
        {
            StringBuilder temp = new StringBuilder(260);
            SHGetFolderPath(IntPtr.Zero,  // parent hwnd = none
                0x0017,                    // CSIDL_COMMON_STARTMENU
                IntPtr.Zero,             // current user
                0x0000,                     // type = SHGFP_TYPE_CURRENT
                temp);                      // return buffer
            return temp.ToString();
        }

        public static string GetCommonDesktopFolder()
        {
            StringBuilder temp = new StringBuilder(260);
            SHGetFolderPath(IntPtr.Zero,  // parent hwnd = none
                0x0019,                    // CSIDL_COMMON_DESKTOPDIRECTORY 
                IntPtr.Zero,             // current user
                0x0000,                     // type = SHGFP_TYPE_CURRENT
                temp);                      // return buffer
            return temp.ToString();
        }

        /// <summary>
        /// Opens an existing .lnk through WshShell.CreateShortcut, which loads its saved properties
        /// without writing the file, and reports whether its working directory is the given
        /// directory or lies below it. A shortcut with no working directory never matches, so the
        /// deleting loops always keep it.
        /// </summary>
        public static bool IsShortcutWorkingDirectory(string shortcutfilename, string directory)
        {
            var shell = new WshShell();
            var shortcut = (IWshShortcut)shell.CreateShortcut(shortcutfilename);
            if (!string.IsNullOrEmpty(shortcut.WorkingDirectory))
            {
                // DirectoryInfo turns both strings into absolute paths, so differently written
                // forms of the same folder are compared in full.
                var linktargetdirectory = new DirectoryInfo(shortcut.WorkingDirectory);
                var desireddirectory = new DirectoryInfo(directory);

                return IsTargetSame(linktargetdirectory.FullName, desireddirectory.FullName);
            }

            return false;
        }

        private static bool IsTargetSame(string linktargetdirectory, string directory)
        {
            var linkdirectory = new DirectoryInfo(linktargetdirectory);
            var desireddirectory = new DirectoryInfo(directory);

            // Rebuilding the path from Parent and Name drops a trailing separator, so "C:\P\App\"
            // and "C:\P\App" both become "C:\P\App". A drive root has no parent and keeps its
            // FullName.
            var linkdirectoryfullname = linkdirectory.Parent == null
                ? linkdirectory.FullName
                : linkdirectory.Parent.FullName + Path.DirectorySeparatorChar + linkdirectory.Name;

            var desireddirectoryfullname = desireddirectory.Parent == null
                ? desireddirectory.FullName
                : desireddirectory.Parent.FullName + Path.DirectorySeparatorChar + desireddirectory.Name;

            // Loops because one Replace pass turns three backslashes into two, and only a second
            // pass leaves one.
            while (linkdirectoryfullname.IndexOf(@"\\") >= 0)
                linkdirectoryfullname = linkdirectoryfullname.Replace(@"\\", @"\");

            while (desireddirectoryfullname.IndexOf(@"\\") >= 0)
                desireddirectoryfullname = desireddirectoryfullname.Replace(@"\\", @"\");

            // This is a case-insensitive prefix match up to a separator, so a working directory
            // anywhere below the desired one also counts. With desired "C:\P\App", the link
            // directory "c:\p\app\shared" matches and "C:\P\AppOld" does not.
            if ((linkdirectoryfullname.ToLower() + Path.DirectorySeparatorChar).IndexOf(desireddirectoryfullname.ToLower() + Path.DirectorySeparatorChar) == 0)
                return true;

            return false;
        }
        
        /// <summary>
        /// Runs only when Launcher.exe exists in the shared folder; otherwise nothing on the
        /// desktop is touched. It deletes each desktop .lnk whose working directory is at or below
        /// shared, then writes two shortcuts that start Launcher.exe with different arguments.
        /// </summary>
        private static void FixDesktop()
        {
            var root = new DirectoryInfo(Environment.ExpandEnvironmentVariables("%ProgramFiles%"));

            root = new DirectoryInfo(root.FullName + @"\AkzoNobel\JaltaVan CR Color Manager\shared");

            var manager = new FileInfo(root.FullName + @"\Launcher.exe");

            if (!manager.Exists)
                return;

            var desktop = new DirectoryInfo(Program.GetCommonDesktopFolder());

            foreach (FileInfo desktopshortcut in desktop.GetFiles("*.lnk"))
            {
                if (IsShortcutWorkingDirectory(desktopshortcut.FullName, root.FullName))
                {
                    Console.ForegroundColor = ConsoleColor.Yellow;
                    Console.WriteLine(string.Format("Deleting {0}", desktopshortcut.FullName));
                    desktopshortcut.Delete();
                }
            }

            var filename = root.FullName + @"\Launcher.exe";

            // names, targets, arguments and icons are parallel arrays read by the same index. The
            // loop runs names.Length times, so a shorter companion array throws
            // IndexOutOfRangeException.
            var names = new[] { "EcoMix", "Color Manager" };
            var targets = new[] { filename, filename };
            var arguments = new[] { "ecomix", "pc" };
            // Each icon location is a file path followed by the index of the icon inside it, here
            // 0. The .ico files sit in root.Parent, the application folder one level above shared.
            var icons = new[] { root.Parent.FullName + @"\EcoMix.ico, 0", root.Parent.FullName + @"\App.ico, 0" };

            for (int ni = 0; ni < names.Length; ni++)
            {
                // Gives "<common desktop>\<names[ni]>.lnk". CreateShortcut on an existing name
                // loads that file, and Save then overwrites it.
                string shortcutname = string.Format(@"{0}\{1}.lnk", desktop.FullName, names[ni]);
                Console.ForegroundColor = ConsoleColor.Green;
                Console.WriteLine(string.Format("Creating {0}", shortcutname));

                var shell = new WshShell();
                var shortcut = (IWshShortcut)shell.CreateShortcut(shortcutname);
                shortcut.TargetPath = targets[ni];
                // Setting the working directory to shared is what lets the deletion loop of a
                // later run find and replace these shortcuts.
                shortcut.WorkingDirectory = root.FullName;
                shortcut.IconLocation = icons[ni];
                // WindowStyle 1 opens the program in a normal window.
                shortcut.WindowStyle = 1;
                shortcut.Arguments = arguments[ni];
                shortcut.Save();
            }
        }

        /// <summary>
        /// Follows the same steps as the desktop routine, but for the shared Start menu subfolder.
        /// That folder must already exist: the routine returns without creating it. Five shortcuts
        /// are written, all to Launcher.exe, with the argument choosing what it starts.
        /// </summary>
        private static void FixStartMenu()
        {
            var root = new DirectoryInfo(Environment.ExpandEnvironmentVariables("%ProgramFiles%"));

            root = new DirectoryInfo(root.FullName + @"\AkzoNobel\JaltaVan CR Color Manager\shared");

            var manager = new FileInfo(root.FullName + @"\Launcher.exe");

            if (!manager.Exists)
                return;

            var menu = new DirectoryInfo(Program.GetCommonStartMenuFolder() + @"\Color Manager");

            if (!menu.Exists)
                return;

            foreach (FileInfo menushortcut in menu.GetFiles("*.lnk"))
            {
                if (IsShortcutWorkingDirectory(menushortcut.FullName, root.FullName))
                {
                    Console.ForegroundColor = ConsoleColor.Yellow;
                    Console.WriteLine(string.Format("Deleting {0}", menushortcut.FullName));
                    menushortcut.Delete();
                }
            }


            var filename = root.FullName + @"\Launcher.exe";

            // Entry i of names, targets, arguments and icons describes one shortcut, so entries
            // are added or removed in all four arrays together.
            var names = new[] { "Manage Database", "EcoMix", "Configuration", "Color Manager", "Check for Updates" };
            var targets = new[] { filename, filename, filename, filename, filename };
            var arguments = new[] { "manage", "ecomix", "configure", "pc", "sync" };
            var icons = new[] { root.Parent.FullName + @"\App.ico, 0", root.Parent.FullName + @"\EcoMix.ico, 0", root.Parent.FullName + @"\App.ico, 0", root.Parent.FullName + @"\App.ico, 0", root.Parent.FullName + @"\App.ico, 0" };

            for (int ni = 0; ni < names.Length; ni++)
            {                
                string shortcutname = string.Format(@"{0}\{1}.lnk", menu.FullName, names[ni]);
                Console.ForegroundColor = ConsoleColor.Green;
                Console.WriteLine(string.Format("Creating {0}", shortcutname));

                var shell = new WshShell();
                var shortcut = (IWshShortcut)shell.CreateShortcut(shortcutname);
                shortcut.TargetPath = targets[ni];
                shortcut.WorkingDirectory = root.FullName;
                shortcut.IconLocation = icons[ni];
                shortcut.WindowStyle = 1;
                shortcut.Arguments = arguments[ni];
                shortcut.Save();
            }
        }

        /// <summary>
        /// Deletes and recreates the portal link in the Start menu folder, when it exists, first and
        /// then on the desktop. Everything is skipped when SupportPortal.url is absent.
        /// </summary>
        private static void FixSupportURL()
        {            
            var root = new DirectoryInfo(Environment.ExpandEnvironmentVariables("%ProgramFiles%"));

            root = new DirectoryInfo(root.FullName + @"\AkzoNobel\JaltaVan CR Color Manager");

            var support = new FileInfo(root.FullName + @"\SupportPortal.url");

            if (!support.Exists)
                return;

            var menu = new DirectoryInfo(Program.GetCommonStartMenuFolder() + @"\Color Manager");
                        
            // Declared once and reused for the Start menu link and then the desktop link.
            string shortcutname;
            WshShell shell;
            IWshShortcut shortcut;

            if (menu.Exists)
            {
                foreach (FileInfo menushortcut in menu.GetFiles("*.lnk"))
                {
                    // Matching is against the application folder itself, which contains shared, so
                    // this pass also deletes the Launcher shortcuts. Main runs this routine before
                    // the desktop and Start menu routines, which recreate them. Running it after
                    // those routines would remove their new shortcuts.
                    if (IsShortcutWorkingDirectory(menushortcut.FullName, support.DirectoryName))
                    {
                        Console.ForegroundColor = ConsoleColor.Yellow;
                        Console.WriteLine(string.Format("Deleting {0}", menushortcut.FullName));
                        menushortcut.Delete();
                    }
                }

                shortcutname = string.Format(@"{0}\{1}.lnk", menu.FullName, "Customer Service Portal");
                Console.ForegroundColor = ConsoleColor.Green;
                Console.WriteLine(string.Format("Creating {0}", shortcutname));

                shell = new WshShell();
                shortcut = (IWshShortcut)shell.CreateShortcut(shortcutname);
                shortcut.TargetPath = support.FullName;
                // The application folder as working directory is how the deletion pass of a later
                // run recognises this link.
                shortcut.WorkingDirectory = support.DirectoryName;
                shortcut.IconLocation = support.DirectoryName + @"\AkzoNobelSupport.ico";
                shortcut.WindowStyle = 1;
                shortcut.Arguments = "";
                shortcut.Save();
            }

            // The desktop part runs whether or not the Start menu folder exists.
            var desktop = new DirectoryInfo(Program.GetCommonDesktopFolder());

            foreach (FileInfo desktopshortcut in desktop.GetFiles("*.lnk"))
            {
                if (IsShortcutWorkingDirectory(desktopshortcut.FullName, support.DirectoryName))
                {
                    Console.ForegroundColor = ConsoleColor.Yellow;
                    Console.WriteLine(string.Format("Deleting {0}", desktopshortcut.FullName));
                    desktopshortcut.Delete();
                }
            }

            shortcutname = string.Format(@"{0}\{1}.lnk", desktop.FullName, "Customer Service Portal");
            Console.ForegroundColor = ConsoleColor.Green;
            Console.WriteLine(string.Format("Creating {0}", shortcutname));

            shell = new WshShell();
            shortcut = (IWshShortcut)shell.CreateShortcut(shortcutname);
            shortcut.TargetPath = support.FullName;
            shortcut.WorkingDirectory = support.DirectoryName;
            shortcut.IconLocation = support.DirectoryName + @"\AkzoNobelSupport.ico";
            shortcut.WindowStyle = 1;
            shortcut.Arguments = "";
            shortcut.Save();
        }

        /// <summary>
        /// Any exception thrown during setup or the three routines lands in the catch block below.
        /// The routines not yet run are skipped, and shortcuts already deleted stay deleted.
        /// </summary>
        static void Main(string[] args)
        {
            try
            {
                Console.Title = "JaltaVan Automotive & Aerospace Coatings";
                Console.BackgroundColor = ConsoleColor.DarkBlue;
                Console.ForegroundColor = ConsoleColor.Red;
                // Clearing after setting the colors fills the whole window with the dark blue
                // background.
                Console.Clear();
                Console.WriteLine("JaltaVan Automotive & Aerospace Coatings");
                Console.WriteLine("Shortcut recreation utility for Color Manager");
                Console.WriteLine("");

                var root = new DirectoryInfo(Environment.ExpandEnvironmentVariables("%ProgramFiles%"));

                root = new DirectoryInfo(root.FullName + @"\AkzoNobel\JaltaVan CR Color Manager");

                // Throwing here jumps to the catch block, so a missing install still shows the
                // error and the exit prompt.
                if (!root.Exists)
                    throw new Exception("Cannot find color manager programs folder!!");

                Console.ForegroundColor = ConsoleColor.White;


                Console.WriteLine("Press 'Y' to continue with shortcut recreation");
                var c = Console.ReadKey(true);
                // Only Y or y continues. Any other key returns from inside try, which ends the
                // program at once, before the exit prompt below.
                if (c.KeyChar != 'Y' && c.KeyChar != 'y')
                    return;

                Console.Clear();
                Console.WriteLine("JaltaVan Automotive & Aerospace Coatings");
                Console.WriteLine("Shortcut recreation utility for Color Manager");
                Console.WriteLine("");

                // This call must stay first, because its deletion pass covers the whole
                // application folder, including the shortcuts the next two calls recreate.
                FixSupportURL();
                FixDesktop();
                FixStartMenu();

                Console.WriteLine();
                Console.ForegroundColor = ConsoleColor.White;
                Console.WriteLine("Shortcuts were recreated....");
            }
            catch (Exception ex)
            {
                // Shows the error banner in red, then restores the normal colors for the message
                // and the exit prompt.
                Console.BackgroundColor = ConsoleColor.Red;
                Console.ForegroundColor = ConsoleColor.White;
                Console.WriteLine("**Errors Occurred**");

                Console.BackgroundColor = ConsoleColor.DarkBlue;
                Console.ForegroundColor = ConsoleColor.White;
                Console.WriteLine(ex.Message);                                
            }

            Console.WriteLine();
            Console.WriteLine("Press any key to exit");
            // Keeps the window open until a key is pressed, so the output can be read.
            Console.ReadKey();
        }
    }
}
