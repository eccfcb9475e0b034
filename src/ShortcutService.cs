/*
 * Creates a desktop .lnk that points at the launcher's own executable, but only when the config
 * asks for one and no shortcut with that name exists yet. The shortcut is built through the
 * WScript.Shell COM object by late binding. Both COM objects are released in a finally block.
 * Failures are logged as warnings or errors and never thrown to the caller.
 */
using System;
using System.IO;
using System.Reflection;

namespace VallaVik
{
    internal sealed class ShortcutService
    {
        private readonly LauncherLogger _logger;

        public ShortcutService(LauncherLogger logger)
        {
            _logger = logger;
        }

        public void EnsureDesktopShortcut(ClientConfig config)
        {
            if (config == null || !config.CreateDesktopShortcut)
            {
                return;
            }

            // The .exe path comes from replacing ".dll" with ".exe" in the assembly location; if
            // no file exists at the resulting path, no shortcut is made.
            string launcherExecutable = Assembly.GetExecutingAssembly().Location.Replace(".dll", ".exe");
            if (!File.Exists(launcherExecutable))
            {
                _logger.Warn("Não foi possível criar atalho: executável do launcher não encontrado.");
                return;
            }

            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            // A blank ClientFolder falls back to the fixed name; otherwise the value is trimmed,
            // e.g. " Client " gives Client.lnk on the desktop.
            string shortcutName = string.IsNullOrWhiteSpace(config.ClientFolder)
                ? "VallaVik"
                : config.ClientFolder.Trim();
            string shortcutPath = Path.Combine(desktop, shortcutName + ".lnk");

            // An existing shortcut is left untouched, even if it points at a different target.
            if (File.Exists(shortcutPath))
            {
                return;
            }

            Type shellType = Type.GetTypeFromProgID("WScript.Shell");
            if (shellType == null)
            {
                _logger.Warn("WScript.Shell indisponível. Atalho não foi criado.");
                return;
            }

            dynamic shell = null;
            dynamic shortcut = null;

            try
            {
                // Creation or Save may fail partway; the finally block releases whichever COM
                // objects were already obtained.
                shell = Activator.CreateInstance(shellType);
                shortcut = shell.CreateShortcut(shortcutPath);
                shortcut.TargetPath = launcherExecutable;
                shortcut.WorkingDirectory = Path.GetDirectoryName(launcherExecutable);
                shortcut.Description = "VallaVik";
                shortcut.Save();
            }
            catch (Exception ex)
            {
                _logger.Error("Falha ao criar atalho da área de trabalho.", ex);
            }
            finally
            {
                if (shortcut != null)
                {
                    System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shortcut);
                }

                if (shell != null)
                {
                    System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell);
                }
            }
        }
    }
}
