/*
 * Records a stored file tied to its owner by a type string and an id, with an optional thumbnail,
 * MIME type, size, uploader and label.
 */
using System.ComponentModel.DataAnnotations;

namespace ValvoDex.Models;

public class Attachment
{
    public int Id { get; set; }

    /// <summary>
    /// OwnerType defaults to "inspection". Together with OwnerId it names the owner; no navigation
    /// property links the two.
    /// </summary>
    [Required, MaxLength(20)]
    public string OwnerType { get; set; } = "inspection";

    public int OwnerId { get; set; }

    [Required, MaxLength(500)]
    public string FilePath { get; set; } = "";

    [MaxLength(500)]
    public string? ThumbnailPath { get; set; }

    [MaxLength(100)]
    public string? MimeType { get; set; }

    public long? FileSize { get; set; }

    public int? UploadedBy { get; set; }

    [MaxLength(120)]
    public string? Label { get; set; }

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
