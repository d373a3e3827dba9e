// Stand-in do cliente do serviço de atualização automática, que não pode ser obtido aqui:
// não consulta servidor algum e nunca encontra atualização, logo nunca pede a parada do serviço.
using System;
using System.Threading.Tasks;

namespace AutomaticUpdater
{
    public sealed class AutoUpdateWindowsService
    {
        public static AutoUpdateWindowsService Instance { get; } = new AutoUpdateWindowsService();

        private AutoUpdateWindowsService() { }

        public Task InitializeAsync(string NomeServico, int MinutosEntreVerificacoes, string AppInfoId, Action ParadaParaAtualizacao)
        {
            return Task.FromResult(0);
        }

        public void ServicoTotalmenteCarregado() { }

        public void Terminate() { }
    }
}
