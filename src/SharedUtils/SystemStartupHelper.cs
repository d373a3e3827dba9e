/*
 * Adds or removes a named value under the Windows Run registry key, for either the current user or
 * the local machine, so that a program is or is not launched at logon. Adding never overwrites: if
 * a value with that name already exists, even with another path, nothing changes. Removing deletes
 * the value only when it exists. When the key cannot be opened, both methods do nothing.
 */
using Microsoft.Win32;
using System.Linq;

namespace SharedUtils
{
    static class SystemStartupHelper
    {
        const string PathRegisterSubKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Run";

        public enum TipoInicializacao
        {
            CurrentUser,
            LocalMachine
        }

        public static void AddStartup(string AppName, string Path, TipoInicializacao tipoInicializacao = TipoInicializacao.CurrentUser)
        {
            RegistryKey RegisterKey = null;

            switch (tipoInicializacao)
            {
                case TipoInicializacao.CurrentUser:
                    // The key is opened writable; if it is missing, OpenSubKey returns null and
                    // the method does nothing.
                    RegisterKey = Registry.CurrentUser.OpenSubKey(PathRegisterSubKey, true);
                    break;
                case TipoInicializacao.LocalMachine:
                    RegisterKey = Registry.LocalMachine.OpenSubKey(PathRegisterSubKey, true);
                    break;
            }

            if (RegisterKey != null && RegisterKey.GetValueNames().Where(k => k == AppName).Count() == 0)
            {
                // The path is wrapped in quotes so that a path containing spaces is read as one
                // command.
                RegisterKey.SetValue(AppName, '\"' + Path + '\"');
            }
            RegisterKey?.Close();
        }

        public static void RemoveStartup(string AppName, TipoInicializacao tipoInicializacao = TipoInicializacao.CurrentUser)
        {
            RegistryKey RegisterKey = null;

            switch (tipoInicializacao)
            {
                case TipoInicializacao.CurrentUser:
                    RegisterKey = Registry.CurrentUser.OpenSubKey(PathRegisterSubKey,true);         
                    break;
                case TipoInicializacao.LocalMachine:
                    RegisterKey = Registry.LocalMachine.OpenSubKey(PathRegisterSubKey, true);
                    break;
            }

            // Deletion happens only when the name is present, so removing an entry that is absent
            // is a no-op.
            if (RegisterKey != null && RegisterKey.GetValueNames().Where(k => k == AppName).Count() > 0)
            {
                RegisterKey.DeleteValue(AppName);
            }
            RegisterKey?.Close();
              

        }
    }
   }
