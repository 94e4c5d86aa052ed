using System;

namespace PrintControlService.Core.Models;

/// <summary>
/// Snapshot locale singleton (Id=1) des comptes utilisables pour l'auth physique
/// (badge/PIN). Mise à jour après chaque polling /accounts. Permet au StaffService
/// de badger même quand le cloud est injoignable, et au fallback IPP d'appliquer
/// le même filtrage que /windows-auth/directory.
/// </summary>
public class CachedAccountSnapshot
{
    /// <summary>
    /// Id defaults to 1 so every save targets the same single row. Another Id would create a second
    /// snapshot.
    /// </summary>
    public int Id { get; set; } = 1;

    /// <summary>Niveau de mutualisation des quotas côté site
    /// ("perUser" : chaque compte a son quota ; "pooled" : mutualisé sur le site).</summary>
    public string QuotaMode { get; set; } = "perUser";

    /// <summary>
    /// Comptes utilisables en auth physique, au format du cloud /accounts :
    /// [{name, badgeCode, pinCode, fullName}]. Sérialisé JSON.
    /// </summary>
    public string AccountsJson { get; set; } = "[]";

    /// <summary>Plafond de pages du licensing — porté en cache pour le contrôle hors-ligne.</summary>
    public int SiteLimit { get; set; }

    public DateTime SavedAt { get; set; }
}
