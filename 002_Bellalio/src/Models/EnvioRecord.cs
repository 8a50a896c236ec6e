/*
 * One queued message for a recipient, tied to an account, subscription, campaign and name list. It
 * carries the recipient's name, phone, optional area-code fields and up to five optional
 * parameters.
 */
using System;

namespace Bellalio.Models
{
    public class EnvioRecord
    {
        public int Id { get; set; }
        public int ContaId { get; set; }
        public int AssinaturaId { get; set; }
        public int CampanhaId { get; set; }
        public int ListaNomeId { get; set; }
        public int? DestinatarioDddId { get; set; }
        public string? DestinatarioDdd { get; set; }
        public string DestinatarioNome { get; set; } = string.Empty;
        public string DestinatarioFone { get; set; } = string.Empty;
        public string? Parm1 { get; set; }
        public string? Parm2 { get; set; }
        public string? Parm3 { get; set; }
        public string? Parm4 { get; set; }
        public string? Parm5 { get; set; }
        /// <summary>
        /// Starts as "S" rather than empty, so new records carry that value unless it is set.
        /// </summary>
        public string Enviar { get; set; } = "S";
        public int EnvioStatus { get; set; }
        public DateTime CreateAt { get; set; }
    }

}
