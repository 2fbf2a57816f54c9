/*
 * Defines two sign-in refusal exceptions: one carrying the name of the terminal the user already
 * has open, one carrying the licensed terminal count that is full.
 */
using System.Security.Claims;
using System.Security.Cryptography;
using Microsoft.EntityFrameworkCore;

namespace Albetro.LocalApi.Security;

/// <summary>
/// Kullanıcı başka bir terminalde açıkken o kullanıcıyla tekrar giriş yapmayı engeller.
/// </summary>
public sealed class UserAlreadySignedInException : Exception
{
    public UserAlreadySignedInException(string terminalName)
        : base("Kullanıcı başka bir terminalde açık.")
    {
        TerminalName = terminalName;
    }

    public string TerminalName { get; }
}

/// <summary>
/// The primary constructor parameter fills both the message and MaxTerminals.
/// </summary>
public sealed class TerminalLimitExceededException(int maxTerminals)
    : Exception($"Lisansınızdaki {maxTerminals} kasa hakkı dolu.")
{
    public int MaxTerminals { get; } = maxTerminals;
}
