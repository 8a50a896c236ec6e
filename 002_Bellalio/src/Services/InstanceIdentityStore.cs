using System;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Bellalio.Helpers;
using Bellalio.Models;

namespace Bellalio.Services
{
    /// <summary>
    /// Cria e carrega a identidade protegida de uma instância.
    /// </summary>
    public class InstanceIdentityStore : IInstanceIdentityStore
    {
        private readonly IInstanceOwnershipService _ownershipService;
        private readonly IActionLogService _actionLog;

        /// <summary>
        /// Inicializa uma nova instância de <see cref="InstanceIdentityStore"/>.
        /// </summary>
        /// <param name="ownershipService">Serviço de manipulação da prova de posse e persistência do manifesto protegido.</param>
        /// <param name="actionLogService">Serviço opcional de logging de rastreamento do sistema.</param>
        public InstanceIdentityStore(IInstanceOwnershipService ownershipService, IActionLogService? actionLogService = null)
        {
            _ownershipService = ownershipService;
            // Without an injected logger a default ActionLogService is created, so _actionLog is
            // never null.
            _actionLog = actionLogService ?? new ActionLogService();
        }

        /// <summary>
        /// Cria uma nova identidade protegida vinculada à conta e à assinatura, registrando-a em disco de forma protegida.
        /// </summary>
        /// <param name="instanceFolder">Caminho absoluto da pasta da instância de execução.</param>
        /// <param name="name">Nome público da instância identificada.</param>
        /// <param name="port">Porta lógica TCP utilizada para atendimento.</param>
        /// <param name="contaId">ID da conta.</param>
        /// <param name="assinaturaId">ID da assinatura ativa do usuário.</param>
        /// <param name="accessKey">Chave de acesso da instância.</param>
        /// <param name="cancellationToken">Token de cancelamento da task.</param>
        /// <returns>Identidade protegida gerada e salva.</returns>
        /// <exception cref="InvalidOperationException">Caso já exista uma identidade protegida na pasta.</exception>
        /// <exception cref="OperationCanceledException">Se operação for cancelada.</exception>
        public async Task<InstanceIdentity> CreateIdentityAsync(
            string instanceFolder,
            string name,
            int port,
            int contaId,
            int assinaturaId,
            byte[] accessKey,
            CancellationToken cancellationToken = default)
        {
            using var timer = _actionLog.BeginAction("CreateIdentityAsync", "InstanceIdentityStore", instanceFolder);
            try
            {
                // Only an identity that loads with this access key blocks creation.
                var existing = await _ownershipService.LoadProtectedIdentityAsync(instanceFolder, accessKey, cancellationToken);
                if (existing != null)
                {
                    throw new InvalidOperationException("Já existe uma identidade protegida nesta pasta.");
                }

                // Fields not set here keep the defaults of InstanceIdentity.
                var identity = new InstanceIdentity
                {
                    Name = name,
                    Port = port,
                    ContaId = contaId,
                    AssinaturaId = assinaturaId
                };

                await _ownershipService.SaveProtectedIdentityAsync(instanceFolder, identity, accessKey, cancellationToken);
                timer.Complete();
                return identity;
            }
            catch (OperationCanceledException)
            {
                // Cancellation is recorded apart from failure and is always rethrown.
                timer.Cancel();
                throw;
            }
            catch (Exception ex)
            {
                // Creation failures are recorded and rethrown, unlike loading, which turns them
                // into null.
                timer.Fail(ex);
                throw;
            }
        }

        /// <summary>
        /// Efetua a leitura da identidade protegida, devolvendo nulo caso
        /// o manifesto não possa ser lido ou não exista.
        /// </summary>
        /// <param name="instanceFolder">Caminho absoluto do projeto da instância.</param>
        /// <param name="accessKey">Chave de acesso da assinatura ativa.</param>
        /// <param name="cancellationToken">Token de cancelamento da task.</param>
        /// <returns>O manifesto da identidade de posse ou nulo.</returns>
        public async Task<InstanceIdentity?> LoadIdentityAsync(string instanceFolder, byte[] accessKey, CancellationToken cancellationToken = default)
        {
            using var timer = _actionLog.BeginAction("LoadIdentityAsync", "InstanceIdentityStore", instanceFolder);
            try
            {
                var identity = await _ownershipService.LoadProtectedIdentityAsync(instanceFolder, accessKey, cancellationToken);
                timer.Complete();
                return identity;
            }
            catch (OperationCanceledException)
            {
                timer.Cancel();
                throw;
            }
            catch (Exception ex)
            {
                timer.Fail(ex);
                // Any error other than cancellation reads as no identity, so an unreadable
                // manifest looks the same as a missing one.
                return null;
            }
        }
    }
}
