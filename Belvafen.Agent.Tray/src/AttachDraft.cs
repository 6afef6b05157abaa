/*
 * Holds one attached file's path, name, size, kind and MIME type, with an optional thumbnail,
 * dimensions and duration.
 */
using System.Security.Cryptography;
using System.Windows;
using WForms = System.Windows.Forms;

namespace Belvafen.Agent.Tray;

/// <summary>Un fichier joint en attente d'envoi ou déjà envoyé.</summary>
public sealed record AttachDraft(string Path, string Name, long Size, string Kind, string Mime,
                                 byte[]? Thumb = null, int? Width = null, int? Height = null,
                                 double? DurationS = null, bool Described = false)
{
    /// <summary>
    /// Ordinal, case-sensitive match, so "Image" or "audio" yields false.
    /// </summary>
    public bool IsMedia => Kind == "image" || Kind == "video";
}
