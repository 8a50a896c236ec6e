/*
 * Holds one account's registration details together with its subscription, plan, status, due date
 * and send limit. The subscription-related fields are nullable, so an instance can exist without
 * them. Non-nullable strings start as empty rather than null.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using Serilog;

namespace Bellalio.Models
{
    public class AccountData
    {
        public int Id { get; set; }
        public string Cnpj { get; set; } = string.Empty;
        public string? RazaoSocial { get; set; }
        public string NomeFantasia { get; set; } = string.Empty;
        public string Fone { get; set; } = string.Empty;
        public string Email { get; set; } = string.Empty;
        public string Senha { get; set; } = string.Empty;
        public DateTime CreatedAt { get; set; }
        public int? AssinaturaId { get; set; }
        public int? PlanoId { get; set; }
        public string? PlanoNome { get; set; }
        public int? AssinaturaStatusId { get; set; }
        public string? AssinaturaStatusNome { get; set; }
        public DateTime? DataVencimento { get; set; }
        public int SendLimit { get; set; }
        public string? ComputerIdentifier { get; set; }
    }

}
