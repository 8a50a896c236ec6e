namespace Bellalio.Models;

/// <summary>
/// Estado de um agendamento individual.
/// </summary>
public enum AgendamentoStatus
{
    /// <summary>Inativo. Pausa todos os envios em andamento de forma permanente. Na próxima execução ele inicia do zero.</summary>
    Parado,
    /// <summary>Em execução. Caso todos os envios finalizarem antes da próxima janela de execução, ele fica neste status a aguarda o próximo dia agendado.</summary>
    Ativo,
    /// <summary>Pausa os envios, mas manter o estado dos envios para retomar no próximo evento. Zera no próximo dia de execução.</summary>
    Pausado,
    /// <summary>Uma das instâncias está com problemas de conexão e aguarda a sua resolução.</summary>
    Indisponivel,
    NaoConfigurado,
    Executando,
    PausadoCota,
}
