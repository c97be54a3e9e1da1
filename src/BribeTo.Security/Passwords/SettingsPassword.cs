/*
 * Computes a four-digit password from a date alone: the day plus 10, followed by the month plus
 * 10.
 */
using BribeTo.Domain.Abstractions;

namespace BribeTo.Security.Passwords;

/// <summary>
/// Senha para abrir ajustes/avançado. Deriva APENAS da data: dia + 10 e mês + 10,
/// cada um com pelo menos dois dígitos.
/// </summary>
public static class SettingsPassword
{
    public static string ComputeDefault(DateOnly date)
    {
        var day = date.Day + 10;
        var month = date.Month + 10;
        // Example: day 5 of month 3 gives 15 and 13, so "1513". Since the lowest day or month is
        // 1, both parts always have at least two digits.
        return $"{day:00}{month:00}";
    }

    public static string ComputeDefault(IClock clock)
    {
        ArgumentNullException.ThrowIfNull(clock);
        return ComputeDefault(clock.Today);
    }
}
