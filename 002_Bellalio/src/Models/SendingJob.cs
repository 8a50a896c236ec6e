using System;
using System.Collections.Generic;

namespace Bellalio.Models;

/// <summary>
/// Representa uma instância alvo para recebimento dos envios
/// </summary>
public record SendingInstanceTarget(
    string InstanceId,
    int Port,
    string Name = "",
    string? AuthToken = null);

/// <summary>
/// Representa um job completo de envio enfileirado pelo agente de envio
/// </summary>
public record SendingJob(
    string Id,                          // Identificador único do job (GUID)
    string InstanceId,                  // Instância que processou o envio
    int Port,                           // Porta da instância
    string MessageBody,                 // Template da mensagem
    List<Contact> Contacts,             // Lista de contatos para envio
    SendingParameters Parameters,       // Parâmetros configurados na tela
    DateTime CreatedAt,                 // Quando foi criado
    List<SendingInstanceTarget>? Targets = null,  // Instâncias alvo para envio (do plano)
    int? CampaignId = null,              // Campanha relacionada
    string? CampaignName = null,         // Nome da campanha para exibição/anotações
    string? InstanceName = "",           // Nome amigável da instância (resolvido antes do envio)
    List<CampaignAttachment>? Attachments = null,  // Anexos da campanha (ordenados por ordem)
    Dictionary<string, int>? ContactEnvioIds = null);  // Mapeamento Telefone -> IdEnvio (MySQL)
