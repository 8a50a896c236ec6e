using Bellalio.Models;

namespace Bellalio.Services;

/// <summary>
/// Every member returns void and reports failure by throwing. Callers that want to go on after a
/// failed check must catch.
/// </summary>
public interface IInstallationValidator
{
    /// <summary>
    /// Valida se uma instalação pode ser executada.
    /// </summary>
    void ValidateForInstall(ServerConfig config, IEnumerable<ServerConfig> existingConfigs);

    /// <summary>
    /// Valida o ambiente Node.js antes da instalação.
    /// Lança exceção se Node não estiver disponível.
    /// </summary>
    void ValidateNodeEnvironment(NodeEnvironment environment);

    /// <summary>
    /// Valida se as dependências dos servidores estão presentes.
    /// Lança exceção se node_modules não forem encontradas.
    /// </summary>
    void ValidateBundledDependencies();

    /// <summary>
    /// Valida se o Node.js possui versão suportada pelo runtime.
    /// Lança exceção caso a versão esteja ausente ou incompatível.
    /// </summary>
    void ValidateNodeRuntime(NodeEnvironment environment);
}
