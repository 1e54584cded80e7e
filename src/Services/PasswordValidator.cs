/*
 * Checks a password against length and character-class rules and scores its strength in the same
 * pass, returning every failed rule rather than stopping at the first. IsValid is a shortcut that
 * keeps only the pass or fail result.
 */
using System.Text.RegularExpressions;
using BrinoRex.WelroTor.Application;

namespace BrinoRex.WelroTor.Engine.Services;

public class PasswordValidator : IPasswordValidator
{
    private const int MinLength = 8;
    private const int MaxLength = 128;

    public PasswordValidationResult Validate(string password)
    {
        var errors = new List<string>();
        var strengthScore = 0;

        // Null, empty or whitespace-only input returns at once with one error and a score of 0, so
        // the checks below never see a null.
        if (string.IsNullOrWhiteSpace(password))
        {
            return new PasswordValidationResult
            {
                IsValid = false,
                Errors = ["Password is required."],
                StrengthScore = 0,
                StrengthLevel = "Weak"
            };
        }

        if (password.Length < MinLength)
            errors.Add($"Password must be at least {MinLength} characters long.");
        else
            strengthScore += 20;

        // An over-long password gets an error but loses no score, so a 200-character mixed
        // password is invalid yet can rate VeryStrong; validity and strength level are reported
        // separately.
        if (password.Length > MaxLength)
            errors.Add($"Password must not exceed {MaxLength} characters.");

        // The classes are ASCII only. Accented letters and spaces fall into none of the four, so
        // they neither raise the score nor meet a rule.
        var hasLower = Regex.IsMatch(password, "[a-z]");
        var hasUpper = Regex.IsMatch(password, "[A-Z]");
        var hasDigit = Regex.IsMatch(password, "[0-9]");
        var hasSpecial = Regex.IsMatch(password, @"[!@#$%^&*()_+\-=\[\]{};':""\\|,.<>\/?]");

        if (hasLower) strengthScore += 15;
        else errors.Add("Password must contain at least one lowercase letter.");

        if (hasUpper) strengthScore += 15;
        else errors.Add("Password must contain at least one uppercase letter.");

        if (hasDigit) strengthScore += 15;
        else errors.Add("Password must contain at least one digit.");

        if (hasSpecial) strengthScore += 15;
        else errors.Add("Password must contain at least one special character (!@#$%^&*()_+-=[]{}|;':\",./<>?).");

        if (password.Length >= 12) strengthScore += 10;
        if (password.Length >= 16) strengthScore += 10;

        // For example, Passw0rd! has 9 characters and all four classes: 20 plus 60 gives 80, which
        // is VeryStrong. The word password gets 20 plus 15, which is 35 and Weak, with three
        // errors. The highest possible sum is 100.
        var strengthLevel = strengthScore switch
        {
            >= 80 => "VeryStrong",
            >= 60 => "Strong",
            >= 40 => "Medium",
            _ => "Weak"
        };

        return new PasswordValidationResult
        {
            IsValid = errors.Count == 0,
            Errors = errors,
            StrengthScore = Math.Min(100, strengthScore),
            StrengthLevel = strengthLevel
        };
    }

    public bool IsValid(string password) => Validate(password).IsValid;
}
