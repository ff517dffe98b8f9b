using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using PelsaRix.Shared.Constants;

namespace PelsaRix.StubApi
{
    /// <summary>
    /// Sign-in and account: login, register, e-mail verification, token refresh, the system
    /// version, the current subscription and the tool list.
    /// </summary>
    public static class AuthEndpoints
    {
        /// <summary>The fields of the serialized client User that sign-in reads.</summary>
        public class LoginRequest
        {
            public string PhoneNumber { get; set; }
            public string Email { get; set; }
            public string Password { get; set; }
            public string HardwareHash { get; set; }
            public string AppVersion { get; set; }
        }

        public class RegisterRequest
        {
            public string Name { get; set; }
            public string PhoneNumber { get; set; }
            public string Email { get; set; }
            public string Password { get; set; }
            public string WorkshopName { get; set; }
        }

        public class IdentifierRequest
        {
            public string Identifier { get; set; }
            public string Code { get; set; }
        }

        public class RefreshRequest
        {
            public string RefreshToken { get; set; }
        }

        public static void MapAuthEndpoints(this IEndpointRouteBuilder app)
        {
            app.MapPost(Program.ApiPath(ConstantsComon.Api.UserApiUrlAuth), Login);
            app.MapPost(Program.ApiPath(ConstantsComon.Api.UserApiUrlRegister), Register);
            app.MapPost(Program.ApiPath(ConstantsComon.Api.UserApiUrlVerifyEmail), VerifyEmail);
            app.MapPost(Program.ApiPath(ConstantsComon.Api.UserApiUrlResendVerification), ResendVerification);
            app.MapPost(Program.ApiPath(ConstantsComon.Api.UserApiUrlRefresh), Refresh);
            app.MapGet("/api/system/version", SystemVersion);
            app.MapGet("/api/subscriptions/current", CurrentSubscription).RequireBearer();
            app.MapGet("/api/tools", (FileCatalog catalog) => Results.Json(Contracts.Tools(catalog)));
        }

        private static IResult Login(LoginRequest body, StubStore store)
        {
            var settings = store.Settings;
            var identifier = !string.IsNullOrWhiteSpace(body?.PhoneNumber) ? body.PhoneNumber : body?.Email;
            if (string.IsNullOrWhiteSpace(identifier) || string.IsNullOrEmpty(body.Password))
            {
                return Results.Json(new { message = "Phone number or email and password are required." }, statusCode: StatusCodes.Status400BadRequest);
            }

            // A client below the minimum gets the update details and no token.
            if (TryParseVersion(body.AppVersion, out var clientVersion)
                && TryParseVersion(settings.MinClientVersion, out var minVersion)
                && clientVersion < minVersion)
            {
                var latest = string.IsNullOrWhiteSpace(settings.LatestAppVersion) ? settings.MinClientVersion : settings.LatestAppVersion;
                return Results.Json(Contracts.UpdateRequired(
                    $"Version {body.AppVersion} is no longer supported. Please update to version {latest} or later.",
                    latest,
                    settings.UpdatePageUrl));
            }

            var user = store.FindUser(identifier);
            if (user == null || !store.CheckPassword(user, body.Password))
            {
                return Results.Json(new { message = "Invalid phone number, email or password." }, statusCode: StatusCodes.Status401Unauthorized);
            }

            if (!user.IsVerified)
            {
                return Results.Json(new
                {
                    code = "EmailNotVerified",
                    message = "Please verify your email address before logging in.",
                    maskedEmail = StubStore.MaskEmail(user.Email)
                }, statusCode: StatusCodes.Status403Forbidden);
            }

            lock (store.Sync)
            {
                user.HardwareHash = body.HardwareHash;
                user.AppVersion = body.AppVersion;
            }
            return Results.Json(Contracts.Auth(store.IssueTokens(user)));
        }

        private static IResult Register(RegisterRequest body, StubStore store)
        {
            var errors = new Dictionary<string, string[]>();
            if (string.IsNullOrWhiteSpace(body?.Name))
                errors["Name"] = new[] { "Name is required." };
            if (string.IsNullOrWhiteSpace(body?.PhoneNumber))
                errors["PhoneNumber"] = new[] { "Phone number is required." };
            else if (StubStore.NormalizePhone(body.PhoneNumber).Count(char.IsDigit) < 6)
                errors["PhoneNumber"] = new[] { "Phone number is not valid." };
            if (!string.IsNullOrWhiteSpace(body?.Email) && !IsEmail(body.Email))
                errors["Email"] = new[] { "Email address is not valid." };
            if (string.IsNullOrEmpty(body?.Password))
                errors["Password"] = new[] { "Password is required." };
            else if (body.Password.Length < 6)
                errors["Password"] = new[] { "Password must be at least 6 characters long." };
            if (errors.Count == 0)
            {
                errors = store.AddUser(body.Name, body.PhoneNumber, body.Email, body.Password, body.WorkshopName, out var user);
                if (errors.Count == 0)
                {
                    if (user.IsVerified)
                    {
                        return Results.Json(new { success = true, requiresVerification = false, message = "Registration successful. You can now sign in." });
                    }

                    store.SendVerificationCode(user);
                    var masked = StubStore.MaskEmail(user.Email);
                    return Results.Json(new
                    {
                        success = true,
                        requiresVerification = true,
                        maskedEmail = masked,
                        message = $"Registration successful. A verification code was sent to {masked}."
                    });
                }
            }

            return Results.ValidationProblem(errors);
        }

        private static IResult VerifyEmail(IdentifierRequest body, StubStore store)
        {
            var user = store.FindUser(body?.Identifier);
            if (user == null)
                return VerificationFailure("No account was found for this email or phone number.");
            if (user.IsVerified)
                return Results.Json(new { success = true, message = "This account is already verified.", maskedEmail = StubStore.MaskEmail(user.Email) });

            lock (store.Sync)
            {
                var code = user.LastCode;
                if (code == null || string.IsNullOrWhiteSpace(body.Code) || code.Code != body.Code.Trim())
                    return VerificationFailure("The verification code is incorrect.");
                if (code.ExpiresAtUtc <= DateTime.UtcNow)
                    return VerificationFailure("The verification code has expired. Please request a new one.");

                user.IsVerified = true;
            }
            return Results.Json(new { success = true, message = "Email verified successfully. You can now sign in.", maskedEmail = StubStore.MaskEmail(user.Email) });
        }

        private static IResult ResendVerification(IdentifierRequest body, StubStore store)
        {
            var user = store.FindUser(body?.Identifier);
            if (user == null)
                return VerificationFailure("No account was found for this email or phone number.");
            if (user.IsVerified)
                return VerificationFailure("This account is already verified.");

            lock (store.Sync)
            {
                var lastSent = user.LastCode?.SentAtUtc;
                if (lastSent.HasValue)
                {
                    var remaining = (int)Math.Ceiling((lastSent.Value.AddSeconds(store.Settings.ResendCooldownSeconds) - DateTime.UtcNow).TotalSeconds);
                    if (remaining > 0)
                    {
                        return Results.Json(new
                        {
                            success = false,
                            message = $"Please wait {remaining} seconds before requesting a new code.",
                            secondsRemaining = remaining
                        }, statusCode: StatusCodes.Status429TooManyRequests);
                    }
                }
            }

            store.SendVerificationCode(user);
            var masked = StubStore.MaskEmail(user.Email);
            return Results.Json(new { success = true, message = $"A new verification code was sent to {masked}.", maskedEmail = masked });
        }

        private static IResult Refresh(RefreshRequest body, StubStore store)
        {
            var pair = store.Refresh(body?.RefreshToken);
            if (pair == null)
            {
                return Results.Json(new { message = "The refresh token is invalid or has expired." }, statusCode: StatusCodes.Status401Unauthorized);
            }
            return Results.Json(Contracts.Auth(pair));
        }

        private static IResult SystemVersion(StubStore store)
        {
            var s = store.Settings;
            return Results.Json(new
            {
                version = s.ApiVersion,
                minClientVersion = s.MinClientVersion,
                latestAppVersion = s.LatestAppVersion,
                updatePageUrl = s.UpdatePageUrl,
                buildDate = s.BuildDate,
                environment = s.Environment,
                commit = s.Commit
            });
        }

        private static IResult CurrentSubscription(HttpContext context)
        {
            return Results.Json(Contracts.Subscription(context.CurrentUser()));
        }

        private static IResult VerificationFailure(string message)
        {
            return Results.Json(new { success = false, message }, statusCode: StatusCodes.Status400BadRequest);
        }

        private static bool IsEmail(string value)
        {
            var at = value.IndexOf('@');
            return at > 0 && value.IndexOf('.', at) > at + 1 && !value.EndsWith(".") && !value.Contains(' ');
        }

        /// <summary>As the client compares: "1.2.3-beta+abc" and "1.2.3.4" give 1.2.3.</summary>
        public static bool TryParseVersion(string value, out Version version)
        {
            version = null;
            if (string.IsNullOrWhiteSpace(value)) return false;
            var text = value.Trim();
            var cut = text.IndexOfAny(new[] { '+', '-' });
            if (cut >= 0) text = text.Substring(0, cut);
            if (!Version.TryParse(text, out var parsed)) return false;
            version = new Version(parsed.Major, parsed.Minor, Math.Max(parsed.Build, 0));
            return true;
        }
    }
}
