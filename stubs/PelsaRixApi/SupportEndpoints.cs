using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using PelsaRix.Shared.Constants;
using PelsaRix.Shared.Enums;

namespace PelsaRix.StubApi
{
    /// <summary>
    /// Support tickets of the signed-in user (list, detail, messages, ECU info, operations, reply,
    /// close, file downloads, sync status), ticket creation by upload, and credit.
    /// </summary>
    public static class SupportEndpoints
    {
        public static void MapSupportEndpoints(this IEndpointRouteBuilder app)
        {
            var tickets = Program.ApiPath(ConstantsComon.Api.TicketApi);
            var group = app.MapGroup(string.Empty).RequireBearer();

            group.MapGet(tickets, ListTickets);
            group.MapGet(tickets + "/{id:int}", (int id, HttpContext context, StubStore store) =>
                WithTicket(context, store, id, t => Results.Json(Contracts.Ticket(t, BaseUrl(context)))));
            group.MapGet(tickets + "/{id:int}/messages/client", (int id, HttpContext context, StubStore store) =>
                WithTicket(context, store, id, t => Results.Json(t.Messages.Select(m => Contracts.Message(m, BaseUrl(context))).ToList())));
            group.MapGet(tickets + "/{id:int}/ecu-info", (int id, HttpContext context, StubStore store) =>
                WithTicket(context, store, id, t => Results.Json(Contracts.EcuInfo(t))));
            group.MapGet(tickets + "/{id:int}/operations", (int id, HttpContext context, StubStore store) =>
                WithTicket(context, store, id, t => Results.Json(Contracts.Operations(t))));
            group.MapGet(tickets + "/{id:int}/files/{fileId:int}/{name}", DownloadTicketFile);
            group.MapGet(tickets + "/{id:int}/messages/{messageId:int}/attachment/{name}", DownloadAttachment);
            group.MapPost(tickets + "/{id:int}/reply", Reply);
            group.MapPost(tickets + "/{id:int}/close", Close);
            group.MapGet("/api/Support/sync-status", SyncStatus);
            group.MapPost(Program.ApiPath(ConstantsComon.Api.SupportApiUrlUploadTicket), UploadTicket);

            group.MapGet("/api/Credit/balance", (HttpContext context, StubStore store) =>
            {
                lock (store.Sync)
                {
                    return Results.Json(Contracts.Balance(context.CurrentUser(), store.Settings.Currency));
                }
            });
            group.MapGet("/api/Credit/transactions", (int? page, int? pageSize, HttpContext context, StubStore store) =>
            {
                lock (store.Sync)
                {
                    var newestFirst = context.CurrentUser().Transactions.OrderByDescending(t => t.Id).Select(Contracts.Transaction);
                    return Results.Json(Contracts.Page(newestFirst, page ?? 1, pageSize ?? 20));
                }
            });
        }

        /// <summary>The address the request came in on, for the absolute file URLs.</summary>
        public static string BaseUrl(HttpContext context)
        {
            var request = context.Request;
            return $"{request.Scheme}://{request.Host}{request.PathBase}";
        }

        private static IResult ListTickets(int? page, int? pageSize, HttpContext context, StubStore store)
        {
            var baseUrl = BaseUrl(context);
            lock (store.Sync)
            {
                var newestFirst = store.GetTickets(context.CurrentUser()).Select(t => Contracts.Ticket(t, baseUrl));
                return Results.Json(Contracts.Page(newestFirst, page ?? 1, pageSize ?? 20));
            }
        }

        /// <summary>Runs the action on the user's ticket under the store lock; 404 for any other id.</summary>
        private static IResult WithTicket(HttpContext context, StubStore store, int id, Func<StubTicket, IResult> action)
        {
            lock (store.Sync)
            {
                var ticket = store.GetTicket(context.CurrentUser(), id);
                return ticket == null ? TicketNotFound(id) : action(ticket);
            }
        }

        private static IResult DownloadTicketFile(int id, int fileId, HttpContext context, StubStore store)
        {
            return WithTicket(context, store, id, ticket =>
            {
                var file = ticket.Files.FirstOrDefault(f => f.Id == fileId);
                return file == null
                    ? Results.Json(new { message = "The file is no longer available." }, statusCode: StatusCodes.Status404NotFound)
                    : Results.File(file.Content, "application/octet-stream", file.Name);
            });
        }

        private static IResult DownloadAttachment(int id, int messageId, HttpContext context, StubStore store)
        {
            return WithTicket(context, store, id, ticket =>
            {
                var message = ticket.Messages.FirstOrDefault(m => m.Id == messageId);
                return message?.Attachment == null
                    ? Results.Json(new { message = "The attachment is no longer available." }, statusCode: StatusCodes.Status404NotFound)
                    : Results.File(message.Attachment.Content, "application/octet-stream", message.Attachment.Name);
            });
        }

        private static async Task<IResult> Reply(int id, HttpContext context, StubStore store)
        {
            var user = context.CurrentUser();
            var ticket = store.GetTicket(user, id);
            if (ticket == null) return TicketNotFound(id);

            var (content, attachment, error) = await ReadReplyAsync(context.Request, store);
            if (error != null) return error;

            lock (store.Sync)
            {
                if (ticket.Status == TicketStatus.Closed)
                {
                    return Results.Json(new { message = "This ticket is closed and takes no more replies." }, statusCode: StatusCodes.Status400BadRequest);
                }

                // A client reply hands the ticket back to support.
                var message = store.AddMessage(ticket, false, user.Name, content, attachment, TicketStatus.Open);
                return Results.Json(Contracts.Message(message, BaseUrl(context)));
            }
        }

        /// <summary>
        /// Reads a reply form: text in "content", an optional file in "attachment". One of the two
        /// is required and the file must be at most 20 MB; otherwise error holds the 400 answer.
        /// </summary>
        public static async Task<(string Content, StubFile Attachment, IResult Error)> ReadReplyAsync(HttpRequest request, StubStore store)
        {
            if (!request.HasFormContentType)
            {
                return (null, null, Results.Json(new { message = "The reply must be sent as multipart/form-data." }, statusCode: StatusCodes.Status400BadRequest));
            }

            var form = await request.ReadFormAsync();
            var content = form["content"].ToString().Trim();
            var file = form.Files.GetFile("attachment");
            if (file != null && file.Length > StubSettings.MaxUploadBytes)
            {
                return (null, null, Results.Json(new { message = $"The attachment {file.FileName} is larger than 20 MB." }, statusCode: StatusCodes.Status400BadRequest));
            }
            if (content.Length == 0 && (file == null || file.Length == 0))
            {
                return (null, null, Results.Json(new { message = "Please enter a reply or attach a file." }, statusCode: StatusCodes.Status400BadRequest));
            }

            var attachment = file == null ? null : store.NewFile(Path.GetFileName(file.FileName), await ReadAllAsync(file));
            return (content, attachment, null);
        }

        private static IResult Close(int id, HttpContext context, StubStore store)
        {
            return WithTicket(context, store, id, ticket =>
            {
                if (ticket.Status == TicketStatus.Closed)
                {
                    return Results.Json(new { message = "This ticket is already closed." }, statusCode: StatusCodes.Status400BadRequest);
                }

                store.SetStatus(ticket, TicketStatus.Closed);
                return Results.Json(new { id = ticket.Id, status = ticket.Status, message = "The ticket was closed." });
            });
        }

        private static IResult SyncStatus(HttpContext context, StubStore store)
        {
            var user = context.CurrentUser();
            lock (store.Sync)
            {
                return Results.Json(Contracts.SyncStatus(user, store.GetTickets(user)));
            }
        }

        /// <summary>
        /// Creates a ticket from the form fields ClientId, Subject, Message, repeated Operations and
        /// any number of files (the ticket's original files). Refusals are plain text.
        /// </summary>
        private static async Task<IResult> UploadTicket(HttpContext context, StubStore store)
        {
            if (!context.Request.HasFormContentType)
            {
                return PlainBadRequest("The ticket must be sent as multipart/form-data.");
            }

            var form = await context.Request.ReadFormAsync();
            foreach (var field in new[] { "ClientId", "Subject", "Message" })
            {
                if (string.IsNullOrWhiteSpace(form[field].ToString()))
                {
                    return PlainBadRequest($"{field} is required.");
                }
            }

            var tooLarge = form.Files.FirstOrDefault(f => f.Length > StubSettings.MaxUploadBytes);
            if (tooLarge != null)
            {
                return PlainBadRequest($"The file {tooLarge.FileName} is larger than 20 MB.");
            }

            var files = new List<StubFile>();
            foreach (var file in form.Files)
            {
                files.Add(store.NewFile(Path.GetFileName(file.FileName), await ReadAllAsync(file)));
            }

            var operations = form["Operations"].Where(o => !string.IsNullOrWhiteSpace(o)).Select(o => o.Trim());
            var ticket = store.AddTicket(context.CurrentUser(), form["ClientId"].ToString().Trim(), form["Subject"].ToString().Trim(),
                form["Message"].ToString(), operations, files);
            return Results.Json(new
            {
                status = "success",
                ticketId = ticket.Id,
                message = $"Ticket {ticket.Id} was created" + (files.Count > 0 ? $" with {files.Count} file(s)." : ".")
            });
        }

        private static IResult PlainBadRequest(string message)
        {
            return Results.Text(message, "text/plain", statusCode: StatusCodes.Status400BadRequest);
        }

        private static IResult TicketNotFound(int id)
        {
            return Results.Json(new { message = $"Ticket {id} was not found." }, statusCode: StatusCodes.Status404NotFound);
        }

        private static async Task<byte[]> ReadAllAsync(IFormFile file)
        {
            using (var memory = new MemoryStream())
            {
                await file.CopyToAsync(memory);
                return memory.ToArray();
            }
        }
    }
}
