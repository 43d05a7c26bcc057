/*
 * A signature box placed on a PDF page, recording who signs it (patient, or doctor when InputUser
 * is "doctor"), its page, position and size, plus a prefixed label for display.
 */
using System;

namespace TalnoFen;

/// <summary>Nur Unterschrift (Patient oder Arzt).</summary>
public class LayoutFieldModel
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Label { get; set; } = "Unterschrift";
    public string InputUser { get; set; } = "patient";
    public int Page { get; set; }
    public double X { get; set; }
    public double Y { get; set; }
    public double Width { get; set; } = 200;
    public double Height { get; set; } = 52;

    public string DisplayLabel => InputUser == "doctor" ? $"Arzt: {Label}" : $"Patient: {Label}";
}
