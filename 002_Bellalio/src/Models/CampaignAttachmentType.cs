/*
 * Kinds of campaign attachment: media files plus several link kinds.
 */
namespace Bellalio.Models;

public enum CampaignAttachmentType
{
    File,
    Image,
    Video,
    Audio,
    Link,
    Instagram,
    Facebook,
    YouTubeLink,
    InstagramLink
}
