/*
 * Keeps a named, typed artifact whose specification text is held only in encrypted form: the
 * constructor and the setter encrypt it, and the getter decrypts it with the same key.
 */
using Zenrilin.Specification;

namespace Zenrilin.Models
{
  public class Artifact
  {
    /// <summary>
    /// Encryption and decryption both use this one key, so they must agree for
    /// GetPlainTextSpecification to return the original text.
    /// </summary>
    private static readonly string EncryptionKey = "ENCRYPTION_KEY_PLACEHOLDER";

    public string Name { get; set; }
    public ArtifactType ArtifactType { get; set; }
    public string Specification { get; set; }

    public Artifact(string name, ArtifactType artifactType, string plainTextSpecification)
    {
      Name = name;
      ArtifactType = artifactType;
      SetPlainTextSpecification(plainTextSpecification);
    }

    public string GetPlainTextSpecification()
    {
      return EncryptDecrypt.DecryptTextFromText(Specification, EncryptionKey);
    }

    public void SetPlainTextSpecification(string plainTextSpecification)
    {
      Specification = EncryptDecrypt.EncryptTextAsText(plainTextSpecification, EncryptionKey);
    }
  }
}
