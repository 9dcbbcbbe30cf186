/*
 * Checks a password and returns a success flag with the message for the first rule it breaks. The
 * password must be non-empty, at least 12 characters long, and contain an uppercase letter, a
 * lowercase letter, a digit and a symbol.
 */
using System;

namespace CalneRel.Services;

public static class PasswordPolicy
{
    public const int MinLength = 12;

    public static (bool Ok, string Error) Validate(string? password)
    {
        if (string.IsNullOrEmpty(password))
            return (false, "Password is required");

        if (password.Length < MinLength)
            return (false, $"Password must be at least {MinLength} characters");

        var upper = false;
        var lower = false;
        var digit = false;
        var symbol = false;

        foreach (var c in password)
        {
            // The if/else chain is exclusive, so each character counts toward one class at most.
            // Whitespace counts toward none, so "Abcdefghij1 " fails for lacking a symbol.
            if (char.IsUpper(c)) upper = true;
            else if (char.IsLower(c)) lower = true;
            else if (char.IsDigit(c)) digit = true;
            else if (!char.IsWhiteSpace(c)) symbol = true;
        }

        if (!(upper && lower && digit && symbol))
            return (false, "Password must include upper, lower, digit, and symbol");

        return (true, string.Empty);
    }
}
