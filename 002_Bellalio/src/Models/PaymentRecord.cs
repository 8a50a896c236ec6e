/*
 * One payment entry for a plan: its value as decimal, an open flag, a Pix id, and optional
 * settlement and charge-due timestamps.
 */
using System;

namespace Bellalio.Models
{
    public class PaymentRecord
    {
        public int Id { get; set; }
        public DateTime CreateAt { get; set; }
        public int PlanoId { get; set; }
        public string? PlanoNome { get; set; }
        public decimal PlanoValor { get; set; }
        public bool Aberto { get; set; }
        public string IdPix { get; set; } = string.Empty;
        public DateTime? DataBaixa { get; set; }
        public DateTime? DataHoraVencimentoCobranca { get; set; }
    }


}
