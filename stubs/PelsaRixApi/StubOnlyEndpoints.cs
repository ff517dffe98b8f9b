using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using PelsaRix.Shared.Domain.Subscriptions;
using PelsaRix.Shared.Enums;

namespace PelsaRix.StubApi
{
    /// <summary>
    /// Endpoints of the stand-in only, for tests: what the real server's back office, e-mail and
    /// billing would do. The client never calls them.
    /// </summary>
    public static class StubOnlyEndpoints
    {
        public class PlanRequest
        {
            public string Identifier { get; set; }
            public string Plan { get; set; }
        }

        public class CreditRequest
        {
            public string Identifier { get; set; }
            public decimal Amount { get; set; }
            public string Description { get; set; }
        }

        /// <summary>Every field is optional; only the given ones change.</summary>
        public class SettingsRequest
        {
            public string ApiVersion { get; set; }
            public string MinClientVersion { get; set; }
            public string LatestAppVersion { get; set; }
            public string UpdatePageUrl { get; set; }
            public int? AccessTokenSeconds { get; set; }
            public int? RefreshTokenSeconds { get; set; }
            public int? CodeLifetimeSeconds { get; set; }
            public int? ResendCooldownSeconds { get; set; }
        }

        public static void MapStubOnlyEndpoints(this IEndpointRouteBuilder app)
        {
            app.MapGet("/stub/verification-code", VerificationCode);
            app.MapPost("/stub/users/plan", SetPlan);
            app.MapPost("/stub/users/credit", AddCredit);
            app.MapGet("/stub/settings", (StubStore store) => Results.Json(store.Settings));
            app.MapPost("/stub/settings", ChangeSettings);
            app.MapPost("/stub/tickets/{id:int}/reply", SupportReply);
        }

        /// <summary>GET /stub/verification-code?identifier=... : the last code sent to that account.</summary>
        private static IResult VerificationCode(string identifier, StubStore store)
        {
            var user = store.FindUser(identifier);
            lock (store.Sync)
            {
                var code = user?.LastCode;
                if (code == null)
                {
                    return Results.Json(new { message = $"No code was sent to {identifier}." }, statusCode: StatusCodes.Status404NotFound);
                }
                return Results.Json(new { identifier = code.Identifier, code = code.Code, sentAtUtc = code.SentAtUtc, expiresAtUtc = code.ExpiresAtUtc });
            }
        }

        private static IResult SetPlan(PlanRequest body, StubStore store)
        {
            var user = store.FindUser(body?.Identifier);
            if (user == null)
            {
                return Results.Json(new { message = $"No user {body?.Identifier}." }, statusCode: StatusCodes.Status404NotFound);
            }
            if (!Enum.TryParse<PlanTier>(body.Plan, true, out var plan) || !Enum.IsDefined(plan))
            {
                return Results.Json(new { message = $"Unknown plan {body.Plan}; use one of {string.Join(", ", Enum.GetNames<PlanTier>())}." }, statusCode: StatusCodes.Status400BadRequest);
            }

            store.SetPlan(user, plan);
            return Results.Json(new { identifier = body.Identifier, userId = user.Id, plan = plan.ToString(), effectivePlanTier = plan });
        }

        private static IResult AddCredit(CreditRequest body, StubStore store)
        {
            var user = store.FindUser(body?.Identifier);
            if (user == null)
            {
                return Results.Json(new { message = $"No user {body?.Identifier}." }, statusCode: StatusCodes.Status404NotFound);
            }
            if (body.Amount == 0)
            {
                return Results.Json(new { message = "Amount must not be 0." }, statusCode: StatusCodes.Status400BadRequest);
            }

            var transaction = store.AddCredit(user, body.Amount, string.IsNullOrWhiteSpace(body.Description) ? (body.Amount > 0 ? "Credit top-up" : "Credit deduction") : body.Description);
            return Results.Json(new { balance = transaction.BalanceAfter, transaction = Contracts.Transaction(transaction) });
        }

        private static IResult ChangeSettings(SettingsRequest body, StubStore store)
        {
            var s = store.Settings;
            if (body != null)
            {
                if (body.ApiVersion != null) s.ApiVersion = body.ApiVersion;
                if (body.MinClientVersion != null) s.MinClientVersion = body.MinClientVersion;
                if (body.LatestAppVersion != null) s.LatestAppVersion = body.LatestAppVersion;
                if (body.UpdatePageUrl != null) s.UpdatePageUrl = body.UpdatePageUrl;
                if (body.AccessTokenSeconds.HasValue) s.AccessTokenSeconds = body.AccessTokenSeconds.Value;
                if (body.RefreshTokenSeconds.HasValue) s.RefreshTokenSeconds = body.RefreshTokenSeconds.Value;
                if (body.CodeLifetimeSeconds.HasValue) s.CodeLifetimeSeconds = body.CodeLifetimeSeconds.Value;
                if (body.ResendCooldownSeconds.HasValue) s.ResendCooldownSeconds = body.ResendCooldownSeconds.Value;
            }
            return Results.Json(s);
        }

        /// <summary>
        /// A support reply (multipart "content" and optional "attachment", as the client's own
        /// reply): it moves the ticket to Replied.
        /// </summary>
        private static async Task<IResult> SupportReply(int id, HttpContext context, StubStore store)
        {
            var ticket = store.GetTicket(null, id);
            if (ticket == null)
            {
                return Results.Json(new { message = $"Ticket {id} was not found." }, statusCode: StatusCodes.Status404NotFound);
            }

            var (content, attachment, error) = await SupportEndpoints.ReadReplyAsync(context.Request, store);
            if (error != null) return error;

            lock (store.Sync)
            {
                if (ticket.Status == TicketStatus.Closed)
                {
                    return Results.Json(new { message = "This ticket is closed." }, statusCode: StatusCodes.Status400BadRequest);
                }
                var message = store.AddMessage(ticket, true, Contracts.SupportSenderName, content, attachment, TicketStatus.Replied);
                return Results.Json(Contracts.Message(message, SupportEndpoints.BaseUrl(context)));
            }
        }
    }
}
