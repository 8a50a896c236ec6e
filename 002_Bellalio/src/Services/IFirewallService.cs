namespace Bellalio.Services;

/// <summary>
/// A port is opened by rule name but closed by instance name, so callers must keep the two
/// consistent.
/// </summary>
public interface IFirewallService
{
    /// <summary>
    /// Abre porta TCP no firewall do Windows.
    /// Cria regra de entrada via netsh advfirewall.
    /// </summary>
    Task<bool> OpenPortAsync(int port, string ruleName);

    /// <summary>
    /// Fecha porta TCP no firewall do Windows.
    /// Remove regra específica da instância.
    /// </summary>
    Task<bool> ClosePortAsync(int port, string instanceName);

    /// <summary>
    /// Verifica se porta está aberta no firewall.
    /// </summary>
    Task<bool> IsPortOpenAsync(int port);
}
