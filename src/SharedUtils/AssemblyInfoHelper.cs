using System.Reflection;

namespace SharedUtils
{
    /// <summary>
    /// Informações de um assembly (nulo quando não há assembly de entrada, como num host de testes).
    /// </summary>
    public class AssemblyInfoHelper
    {
        private readonly Assembly assembly;

        public AssemblyInfoHelper(Assembly Assembly)
        {
            this.assembly = Assembly;
        }

        public string Version
        {
            get { return assembly == null ? "" : assembly.GetName().Version.ToString(); }
        }
    }
}
