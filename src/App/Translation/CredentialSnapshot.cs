/*
 * Bundles a FoxMT key and a proxy password into one immutable value.
 */
namespace App.Translation;

internal readonly record struct CredentialSnapshot(string FoxMtKey, string ProxyPassword);
