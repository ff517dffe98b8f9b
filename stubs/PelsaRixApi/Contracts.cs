using System;
using System.Collections.Generic;
using System.Linq;
using PelsaRix.Shared.Domain.OriFiles.DTO;
using PelsaRix.Shared.Domain.OriFiles.Enums;
using PelsaRix.Shared.Domain.Subscriptions;
using PelsaRix.Shared.Domain.Subscriptions.DTO;
using PelsaRix.Shared.Domain.Tools.DTO;
using PelsaRix.Shared.DTO;
using PelsaRix.Shared.Enums;
using PelsaRix.Shared.Models;

namespace PelsaRix.StubApi
{
    // The contract classes of PelsaRix.Shared hold only the members the client code reads. The
    // answers below use them, and where a real server would send more (ticket files, message
    // counts, transaction types, paging flags) a class of this file derives from the contract
    // class and adds those fields under their own JSON names.

    public class TicketDto : TicketViewModel
    {
        public List<string> Operations { get; set; }
        public string ClientFileName { get; set; }
        public long? ClientFileSize { get; set; }
        public List<TicketFileDto> ClientFiles { get; set; }
        public int MessageCount { get; set; }
        public DateTime UpdatedAt { get; set; }
    }

    public class TicketFileDto
    {
        public string Name { get; set; }
        public string Url { get; set; }
        public long Size { get; set; }
    }

    public class TicketMessageDto : TicketMessageViewModel
    {
        public int TicketId { get; set; }
    }

    public class TicketEcuInfoDto : TicketEcuInfoViewModel
    {
        public string EngineType { get; set; }
        public string HwVersion { get; set; }
        public string SwVersion { get; set; }
        public string SwUpgrade { get; set; }
        public string Tool { get; set; }
        public string ReadingMethod { get; set; }
    }

    public class TicketOperationDto : TicketOperationViewModel
    {
        public int Id { get; set; }
    }

    public class CreditTransactionDto : CreditTransactionViewModel
    {
        public int Id { get; set; }
        public string Type { get; set; }
    }

    public class PageDto<T> : PaginatedResponse<T>
    {
        public int Page { get; set; }
        public int PageSize { get; set; }
        public bool HasNext { get; set; }
        public bool HasPrevious { get; set; }
    }

    public class ToolDto : ToolInfoDto
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }

    /// <summary>Builds the answers from the stand-in's state.</summary>
    public static class Contracts
    {
        public const string SupportSenderName = "PelsaRix Support";

        public static AuthResponse Auth(StubTokenPair pair)
        {
            return new AuthResponse
            {
                Token = pair.Access.Value,
                RefreshToken = pair.Refresh.Value,
                AccessTokenExpiresAtUtc = pair.Access.ExpiresAtUtc,
                RefreshTokenExpiresAtUtc = pair.Refresh.ExpiresAtUtc
            };
        }

        public static AuthResponse UpdateRequired(string message, string latestVersion, string updateUrl)
        {
            return new AuthResponse
            {
                updateRequired = true,
                Message = message,
                LatestVersion = latestVersion,
                UpdateUrl = updateUrl
            };
        }

        public static CurrentSubscriptionDto Subscription(StubUser user)
        {
            return new CurrentSubscriptionDto { EffectivePlanTier = user.Plan };
        }

        public static List<ToolDto> Tools(FileCatalog catalog)
        {
            return catalog.Tools.Select(t => new ToolDto { Id = t.Id, Name = t.Name }).ToList();
        }

        public static CategoryDto Category(CatalogCategory category)
        {
            return new CategoryDto { Id = category.Id, Name = category.Name };
        }

        public static AccessLevel AccessLevelOf(CatalogFile file)
        {
            return Enum.TryParse<AccessLevel>(file.AccessLevel, true, out var level) ? level : AccessLevel.Premium;
        }

        /// <summary>
        /// The enums are laid out so that a plan opens every level up to its own number: Free 0,
        /// Subscription/Pro 1, Premium/Ultimate 2.
        /// </summary>
        public static bool PlanAllows(PlanTier plan, AccessLevel level)
        {
            return (int)plan >= (int)level;
        }

        public static OriFileSearchResult SearchResult(List<List<CatalogFile>> groups, int page, int pageSize, int totalCount, int totalPages)
        {
            return new OriFileSearchResult
            {
                Items = groups.Select(files =>
                {
                    var first = files[0];
                    return new OriFileGroupResult
                    {
                        PartNumber = first.PartNumber,
                        SoftwareNumber = first.SoftwareNumber,
                        SwUpgrade = first.SwUpgrade,
                        Brand = first.Brand,
                        EcuProducer = first.EcuProducer,
                        EcuBuild = first.EcuBuild,
                        VehicleProducer = first.VehicleProducer,
                        Files = files.Select(f => new OriFileSummary
                        {
                            Id = f.Id,
                            OriginalFileName = f.OriginalFileName,
                            FileExtension = f.FileExtension,
                            CompatibleBrands = f.CompatibleBrands,
                            FileType = Enum.TryParse<FileType>(f.FileType, true, out var type) ? type : FileType.Ori,
                            UploadDate = f.UploadDate,
                            AccessLevel = AccessLevelOf(f)
                        }).ToList()
                    };
                }).ToList(),
                Page = page,
                PageSize = pageSize,
                TotalCount = totalCount,
                TotalPages = totalPages,
                HasNext = page < totalPages,
                HasPrevious = page > 1
            };
        }

        public static PageDto<T> Page<T>(IEnumerable<T> all, int page, int pageSize)
        {
            var list = all.ToList();
            page = Math.Max(page, 1);
            pageSize = pageSize <= 0 ? 20 : Math.Min(pageSize, 100);
            var totalPages = (int)Math.Ceiling(list.Count / (double)pageSize);
            return new PageDto<T>
            {
                Items = list.Skip((page - 1) * pageSize).Take(pageSize).ToList(),
                TotalCount = list.Count,
                TotalPages = totalPages,
                Page = page,
                PageSize = pageSize,
                HasNext = page < totalPages,
                HasPrevious = page > 1
            };
        }

        public static string FileUrl(string baseUrl, StubTicket ticket, StubFile file)
        {
            return $"{baseUrl}/api/Support/tickets/{ticket.Id}/files/{file.Id}/{Uri.EscapeDataString(file.Name)}";
        }

        public static string AttachmentUrl(string baseUrl, StubMessage message)
        {
            return $"{baseUrl}/api/Support/tickets/{message.TicketId}/messages/{message.Id}/attachment/{Uri.EscapeDataString(message.Attachment.Name)}";
        }

        public static TicketDto Ticket(StubTicket ticket, string baseUrl)
        {
            var original = ticket.Files.FirstOrDefault();
            return new TicketDto
            {
                Id = ticket.Id,
                Title = ticket.Subject,
                Description = ticket.Message,
                // The services asked for name the ticket, else its subject.
                ProductName = ticket.Operations.Count > 0 ? string.Join(", ", ticket.Operations) : ticket.Subject,
                Operations = ticket.Operations.ToList(),
                Status = ticket.Status,
                IsInProgress = ticket.Status == TicketStatus.InProgress,
                ClientFileUrl = original == null ? null : FileUrl(baseUrl, ticket, original),
                ClientFileName = original?.Name,
                ClientFileSize = original?.Content.LongLength,
                ClientFiles = ticket.Files.Select(f => new TicketFileDto { Name = f.Name, Url = FileUrl(baseUrl, ticket, f), Size = f.Content.LongLength }).ToList(),
                MessageCount = ticket.Messages.Count,
                CreatedAt = ticket.CreatedAtUtc,
                UpdatedAt = ticket.UpdatedAtUtc
            };
        }

        public static TicketMessageDto Message(StubMessage message, string baseUrl)
        {
            return new TicketMessageDto
            {
                Id = message.Id,
                TicketId = message.TicketId,
                IsFromAdmin = message.IsFromAdmin,
                IsInternal = false,
                SenderName = message.SenderName,
                Content = message.Content,
                CreatedAt = message.CreatedAtUtc.ToString("yyyy-MM-dd HH:mm") + " UTC",
                AttachmentUrl = message.Attachment == null ? null : AttachmentUrl(baseUrl, message),
                AttachmentName = message.Attachment?.Name,
                AttachmentSize = message.Attachment?.Content.LongLength
            };
        }

        /// <summary>
        /// The vehicle and ECU details read from the "Label: value" lines the request forms write
        /// into the ticket message; null when the message has none.
        /// </summary>
        public static TicketEcuInfoDto EcuInfo(StubTicket ticket)
        {
            var info = new TicketEcuInfoDto();
            var found = false;
            var ecuLines = 0;
            foreach (var line in (ticket.Message ?? string.Empty).Split('\n'))
            {
                var colon = line.IndexOf(':');
                if (colon <= 0) continue;
                var label = line.Substring(0, colon).Trim().ToLowerInvariant();
                var value = line.Substring(colon + 1).Trim();
                if (value.Length == 0) continue;
                switch (label)
                {
                    case "brand":
                    case "car brand":
                        info.VehicleBrand = value; break;
                    case "model":
                    case "car model":
                        info.VehicleModel = value; break;
                    case "engine type":
                        info.EngineType = value; break;
                    case "ecu brand":
                        info.EcuBrand = value; break;
                    case "ecu model":
                        info.EcuModel = value; break;
                    case "ecu":
                        // The create-ticket form writes two "Ecu:" lines, the maker first.
                        if (ecuLines++ == 0) info.EcuBrand = value; else info.EcuModel = value;
                        break;
                    case "hw version":
                        info.HwVersion = value; break;
                    case "sw version":
                        info.SwVersion = value; break;
                    case "sw upgrade":
                        info.SwUpgrade = value; break;
                    case "tool":
                        info.Tool = value; break;
                    case "method":
                        info.ReadingMethod = value; break;
                    default:
                        continue;
                }
                found = true;
            }
            return found ? info : null;
        }

        public static List<TicketOperationDto> Operations(StubTicket ticket)
        {
            return ticket.Operations.Select((name, index) => new TicketOperationDto { Id = index + 1, Name = name }).ToList();
        }

        public static ClientBalanceViewModel Balance(StubUser user, string currency)
        {
            return new ClientBalanceViewModel { Balance = user.Balance, Currency = currency };
        }

        public static CreditTransactionDto Transaction(StubTransaction transaction)
        {
            return new CreditTransactionDto
            {
                Id = transaction.Id,
                Amount = transaction.Amount,
                BalanceAfter = transaction.BalanceAfter,
                Type = transaction.Amount >= 0 ? "Credit" : "Debit",
                Description = transaction.Description,
                CreatedAt = transaction.CreatedAtUtc
            };
        }

        public static TicketSyncStatusDto SyncStatus(StubUser user, List<StubTicket> tickets)
        {
            return new TicketSyncStatusDto
            {
                Balance = user.Balance,
                Tickets = tickets.Select(t =>
                {
                    var lastAdmin = t.Messages.LastOrDefault(m => m.IsFromAdmin);
                    return new TicketSyncItemDto
                    {
                        TicketId = t.Id,
                        Status = t.Status,
                        UpdatedAt = t.UpdatedAtUtc,
                        LastAdminMessageId = lastAdmin?.Id,
                        LastAdminReplyAt = lastAdmin?.CreatedAtUtc
                    };
                }).ToList()
            };
        }
    }
}
