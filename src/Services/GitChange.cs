/*
 * Pairs a path with a change status code; Description trims the code and maps known codes to
 * Swedish labels, else returns the code.
 */
namespace WebForge.Services;

public sealed record GitChange(string Code, string Path)
{
    public string Description => Code.Trim() switch
    {
        "M" or "MM" or "AM" => "Ändrad",
        "A" => "Ny (förberedd)",
        "D" => "Borttagen",
        "R" => "Omdöpt",
        "??" => "Ny",
        "UU" => "Konflikt",
        _ => Code.Trim(),
    };
}
