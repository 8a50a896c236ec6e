/*
 * Models a message campaign: a name, description and text, plus an ordered list of attachments
 * that are either stored files or links. Attachment Ids default to a fresh GUID string, and
 * timestamps default to creation time in UTC. The file-or-link flags are derived from the type and
 * kept out of JSON.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Bellalio.Models
{
    public class Campaign
    {
        public int Id { get; set; }

        public string Name { get; set; } = string.Empty;

        public string Description { get; set; } = string.Empty;

        public string MessageText { get; set; } = string.Empty;

        public List<CampaignAttachment> Attachments { get; set; } = new();

        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

        public DateTime LastModifiedAt { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// Only a constant here. Nothing in this class enforces the length on Name.
        /// </summary>
        public const int NameMaxLength = 45;
    }

    public class CampaignAttachment
    {
        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("N");

        public CampaignAttachmentType Type { get; set; }

        public string? FilePath { get; set; }

        public string? Url { get; set; }

        public string DisplayName { get; set; } = string.Empty;

        public long? FileSizeBytes { get; set; }

        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;


        /// <summary>
        /// Image, Audio, Video and File count as files, and the three link types count as links. A
        /// type in neither group makes both flags false.
        /// </summary>
        [JsonIgnore]
        public bool IsFile => Type is CampaignAttachmentType.Image or CampaignAttachmentType.Audio or CampaignAttachmentType.Video or CampaignAttachmentType.File;

        [JsonIgnore]
        public bool IsLink => Type is CampaignAttachmentType.Link or CampaignAttachmentType.YouTubeLink or CampaignAttachmentType.InstagramLink;


        /// <summary>BD: id do anexo (0 = ainda não salvo).</summary>
        public int DbId { get; set; }

        public string Posicao { get; set; }

        public string Referencia { get; set; }
    }
}
