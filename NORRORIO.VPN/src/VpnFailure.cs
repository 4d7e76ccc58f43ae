/*
 * Maps a failed connection attempt and its stage to a short user-facing heading and hint, and
 * formats elapsed time for display.
 */
using System.ComponentModel;

namespace NORRORIO.VPN;

internal static class VpnFailure
{
    public static (string Text, string Detail) Explain(Exception e, string stage)
    {
        // The checks run in order, so the network stage wins over any exception type.
        if (stage == "network") return ("НЕТ СЕТИ", "Проверьте Wi‑Fi или кабель.");
        // 1223 is the Win32 code for an operation the user cancelled.
        if (e is Win32Exception { NativeErrorCode: 1223 }) return ("ЗАПРОС ПРАВ ОТКЛОНЁН", "Подтвердите запрос Windows.");
        if (stage == "exit") return ("СЕРВЕР НЕ ОТВЕЧАЕТ", "Выберите другой сервер или проверьте интернет.");
        if (stage == "core" && e is TimeoutException) return ("ТУННЕЛЬ НЕ ЗАПУСТИЛСЯ", "Повторите подключение.");
        if (e is InvalidOperationException && e.Message == "core_rejected") return ("КЛЮЧ НЕ ПРИНЯТ", "Получите новый ключ в боте NORRORIO VPN.");
        return ("НЕ УДАЛОСЬ ПОДКЛЮЧИТЬСЯ", "Повторите или выберите другой сервер.");
    }

    /// <summary>
    /// Examples: 1 h 5 min 9 s gives "1:05:09"; 4 min 3 s gives "04:03".
    /// </summary>
    public static string Duration(TimeSpan value)
        => value.TotalHours >= 1
            ? $"{(int)value.TotalHours}:{value.Minutes:00}:{value.Seconds:00}"
            : $"{value.Minutes:00}:{value.Seconds:00}";
}
