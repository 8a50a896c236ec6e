namespace Bellalio.Models;

/// <summary>
/// Contagem da fila de envio de uma campanha/lista.
/// </summary>
public class EnvioCounts
{
    public int Total { get; set; }
    public int Pendentes { get; set; }
    public int Enviados { get; set; }
    public int Falhas { get; set; }
}

/// <summary>
/// Totais do painel de envios (Dashboard).
/// </summary>
public class SendDashboardData
{
    public int Total { get; set; }
    public int Pendentes { get; set; }
    public int Enviados { get; set; }
    public int Falhas { get; set; }
}
