/*
 * Holds a server base address and a PEM public key as one immutable record.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DouyinInteraction.Core.Licensing;

public sealed record RenewalClientOptions(Uri ServerBaseUri, string PublicKeyPem);
