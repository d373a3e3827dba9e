using System.Security.Principal;

namespace SharedUtils
{
    public static class ElevatedPermissionsHelper
    {
        /// <summary>
        /// Verdadeiro quando o processo executa com permissões de administrador.
        /// </summary>
        public static bool IsAdmin
        {
            get { return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator); }
        }
    }
}
