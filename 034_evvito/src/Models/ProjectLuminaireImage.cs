/*
 * Pairs a hash string with raw image bytes; both start null.
 */
namespace evvito.Models;

public class ProjectLuminaireImage
{
    public string Hash { get; set; }
    public byte[] Image { get; set; }
}
