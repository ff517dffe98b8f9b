using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using PelsaRix.Shared.Domain.Subscriptions;
using PelsaRix.Shared.Enums;

namespace PelsaRix.StubApi
{
    public class StubUser
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string PhoneNumber { get; set; }
        public string Email { get; set; }
        public string WorkshopName { get; set; }
        public byte[] PasswordSalt { get; set; }
        public byte[] PasswordHash { get; set; }
        public bool IsVerified { get; set; }
        public string HardwareHash { get; set; }
        public string AppVersion { get; set; }
        /// <summary>Free until a test sets it through /stub/users/plan.</summary>
        public PlanTier Plan { get; set; } = PlanTier.Free;
        public decimal Balance { get; set; }
        public List<StubTransaction> Transactions { get; } = new List<StubTransaction>();
        public StubVerificationCode LastCode { get; set; }
        public DateTime CreatedAtUtc { get; set; }
    }

    public class StubVerificationCode
    {
        public string Identifier { get; set; }
        public string Code { get; set; }
        public DateTime SentAtUtc { get; set; }
        public DateTime ExpiresAtUtc { get; set; }
    }

    public class StubToken
    {
        public string Value { get; set; }
        public int UserId { get; set; }
        public DateTime ExpiresAtUtc { get; set; }
    }

    public class StubTokenPair
    {
        public StubToken Access { get; set; }
        public StubToken Refresh { get; set; }
    }

    public class StubTransaction
    {
        public int Id { get; set; }
        public decimal Amount { get; set; }
        public decimal BalanceAfter { get; set; }
        public string Description { get; set; }
        public DateTime CreatedAtUtc { get; set; }
    }

    public class StubFile
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public byte[] Content { get; set; }
    }

    public class StubMessage
    {
        public int Id { get; set; }
        public int TicketId { get; set; }
        public bool IsFromAdmin { get; set; }
        public string SenderName { get; set; }
        public string Content { get; set; }
        public StubFile Attachment { get; set; }
        public DateTime CreatedAtUtc { get; set; }
    }

    public class StubTicket
    {
        public int Id { get; set; }
        public int UserId { get; set; }
        public string ClientId { get; set; }
        public string Subject { get; set; }
        public string Message { get; set; }
        public List<string> Operations { get; } = new List<string>();
        public List<StubFile> Files { get; } = new List<StubFile>();
        public List<StubMessage> Messages { get; } = new List<StubMessage>();
        public TicketStatus Status { get; set; }
        public DateTime CreatedAtUtc { get; set; }
        public DateTime UpdatedAtUtc { get; set; }
    }

    /// <summary>
    /// All in-memory state of the stand-in: users, tokens, verification codes, tickets with their
    /// files and messages, and credit. One lock guards everything; callers that read several
    /// fields of a user or ticket take <see cref="Sync"/> themselves.
    /// </summary>
    public class StubStore
    {
        public readonly object Sync = new object();

        private readonly StubSettings _settings;
        private readonly byte[] _tokenKey = RandomNumberGenerator.GetBytes(32);
        private readonly List<StubUser> _users = new List<StubUser>();
        private readonly Dictionary<string, StubToken> _accessTokens = new Dictionary<string, StubToken>(StringComparer.Ordinal);
        private readonly Dictionary<string, StubToken> _refreshTokens = new Dictionary<string, StubToken>(StringComparer.Ordinal);
        private readonly List<StubTicket> _tickets = new List<StubTicket>();
        private int _nextUserId = 1;
        private int _nextTicketId = 1000;
        private int _nextMessageId = 1;
        private int _nextFileId = 1;
        private int _nextTransactionId = 1;

        public StubStore(StubSettings settings)
        {
            _settings = settings;
        }

        public StubSettings Settings => _settings;

        #region Users

        /// <summary>Phone numbers compare without spaces, dashes and brackets; e-mails ignore case.</summary>
        public static string NormalizePhone(string phone)
        {
            if (string.IsNullOrWhiteSpace(phone)) return string.Empty;
            return new string(phone.Where(c => char.IsDigit(c) || c == '+').ToArray());
        }

        public StubUser FindUser(string identifier)
        {
            if (string.IsNullOrWhiteSpace(identifier)) return null;
            var trimmed = identifier.Trim();
            lock (Sync)
            {
                if (trimmed.Contains("@"))
                {
                    return _users.FirstOrDefault(u => string.Equals(u.Email, trimmed, StringComparison.OrdinalIgnoreCase));
                }

                var phone = NormalizePhone(trimmed);
                return phone.Length == 0 ? null : _users.FirstOrDefault(u => NormalizePhone(u.PhoneNumber) == phone);
            }
        }

        public StubUser FindUser(int id)
        {
            lock (Sync)
            {
                return _users.FirstOrDefault(u => u.Id == id);
            }
        }

        /// <summary>
        /// Adds the user unless the phone or e-mail is taken; the returned dictionary holds the
        /// field errors (empty on success).
        /// </summary>
        public Dictionary<string, string[]> AddUser(string name, string phone, string email, string password, string workshop, out StubUser user)
        {
            var errors = new Dictionary<string, string[]>();
            user = null;
            lock (Sync)
            {
                if (FindUser(phone) != null)
                    errors["PhoneNumber"] = new[] { "This phone number is already registered." };
                if (!string.IsNullOrWhiteSpace(email) && FindUser(email) != null)
                    errors["Email"] = new[] { "This email address is already registered." };
                if (errors.Count > 0) return errors;

                var salt = RandomNumberGenerator.GetBytes(16);
                user = new StubUser
                {
                    Id = _nextUserId++,
                    Name = name.Trim(),
                    PhoneNumber = phone.Trim(),
                    Email = string.IsNullOrWhiteSpace(email) ? null : email.Trim(),
                    WorkshopName = workshop?.Trim(),
                    PasswordSalt = salt,
                    PasswordHash = HashPassword(password, salt),
                    // Without an e-mail there is nothing to verify.
                    IsVerified = string.IsNullOrWhiteSpace(email),
                    CreatedAtUtc = DateTime.UtcNow
                };
                _users.Add(user);
                return errors;
            }
        }

        public bool CheckPassword(StubUser user, string password)
        {
            if (user == null || password == null) return false;
            return CryptographicOperations.FixedTimeEquals(HashPassword(password, user.PasswordSalt), user.PasswordHash);
        }

        private static byte[] HashPassword(string password, byte[] salt)
        {
            return Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), salt, 10000, HashAlgorithmName.SHA256, 32);
        }

        /// <summary>"john.doe@example.com" gives "j*******@example.com".</summary>
        public static string MaskEmail(string email)
        {
            if (string.IsNullOrEmpty(email)) return null;
            var at = email.IndexOf('@');
            if (at <= 0) return email;
            return email[0] + new string('*', Math.Max(at - 1, 1)) + email.Substring(at);
        }

        /// <summary>
        /// Creates a new six-digit code for the user and "sends" it: it is written to the console
        /// and kept as the user's last code.
        /// </summary>
        public StubVerificationCode SendVerificationCode(StubUser user)
        {
            var now = DateTime.UtcNow;
            var code = new StubVerificationCode
            {
                Identifier = user.Email ?? user.PhoneNumber,
                Code = RandomNumberGenerator.GetInt32(0, 1000000).ToString("D6"),
                SentAtUtc = now,
                ExpiresAtUtc = now.AddSeconds(_settings.CodeLifetimeSeconds)
            };
            lock (Sync)
            {
                user.LastCode = code;
            }
            Console.WriteLine($"[PelsaRix stand-in] Verification code for {code.Identifier}: {code.Code} (valid until {code.ExpiresAtUtc:u})");
            return code;
        }

        public void SetPlan(StubUser user, PlanTier plan)
        {
            lock (Sync)
            {
                user.Plan = plan;
            }
        }

        public StubTransaction AddCredit(StubUser user, decimal amount, string description)
        {
            lock (Sync)
            {
                user.Balance += amount;
                var transaction = new StubTransaction
                {
                    Id = _nextTransactionId++,
                    Amount = amount,
                    BalanceAfter = user.Balance,
                    Description = description,
                    CreatedAtUtc = DateTime.UtcNow
                };
                user.Transactions.Add(transaction);
                return transaction;
            }
        }

        #endregion

        #region Tokens

        /// <summary>
        /// The access token is JWT-shaped (the client reads its "userId" claim) and signed with a
        /// key of this process; the server still checks it by looking it up, so it can expire and
        /// be dropped. The refresh token is an opaque random string.
        /// </summary>
        public StubTokenPair IssueTokens(StubUser user)
        {
            var now = DateTime.UtcNow;
            var accessExpires = now.AddSeconds(_settings.AccessTokenSeconds);
            var header = Base64Url(Encoding.UTF8.GetBytes("{\"alg\":\"HS256\",\"typ\":\"JWT\"}"));
            var payload = Base64Url(JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object>
            {
                ["userId"] = user.Id.ToString(),
                ["jti"] = Base64Url(RandomNumberGenerator.GetBytes(16)),
                ["iat"] = new DateTimeOffset(now).ToUnixTimeSeconds(),
                ["exp"] = new DateTimeOffset(accessExpires).ToUnixTimeSeconds()
            }));
            var signature = Base64Url(HMACSHA256.HashData(_tokenKey, Encoding.ASCII.GetBytes(header + "." + payload)));

            var pair = new StubTokenPair
            {
                Access = new StubToken { Value = header + "." + payload + "." + signature, UserId = user.Id, ExpiresAtUtc = accessExpires },
                Refresh = new StubToken { Value = Base64Url(RandomNumberGenerator.GetBytes(32)), UserId = user.Id, ExpiresAtUtc = now.AddSeconds(_settings.RefreshTokenSeconds) }
            };
            lock (Sync)
            {
                _accessTokens[pair.Access.Value] = pair.Access;
                _refreshTokens[pair.Refresh.Value] = pair.Refresh;
            }
            return pair;
        }

        /// <summary>The user of a known, unexpired access token, else null.</summary>
        public StubUser GetUserByAccessToken(string token)
        {
            if (string.IsNullOrEmpty(token)) return null;
            lock (Sync)
            {
                if (!_accessTokens.TryGetValue(token, out var stored)) return null;
                if (stored.ExpiresAtUtc <= DateTime.UtcNow)
                {
                    _accessTokens.Remove(token);
                    return null;
                }
                return FindUser(stored.UserId);
            }
        }

        /// <summary>
        /// Rotation: a known, unexpired refresh token is used up and a new pair is issued; any
        /// other value gives null.
        /// </summary>
        public StubTokenPair Refresh(string refreshToken)
        {
            if (string.IsNullOrEmpty(refreshToken)) return null;
            StubUser user;
            lock (Sync)
            {
                if (!_refreshTokens.TryGetValue(refreshToken, out var stored)) return null;
                _refreshTokens.Remove(refreshToken);
                if (stored.ExpiresAtUtc <= DateTime.UtcNow) return null;
                user = FindUser(stored.UserId);
            }
            return user == null ? null : IssueTokens(user);
        }

        private static string Base64Url(byte[] bytes)
        {
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        #endregion

        #region Tickets

        public StubTicket AddTicket(StubUser user, string clientId, string subject, string message, IEnumerable<string> operations, IEnumerable<StubFile> files)
        {
            lock (Sync)
            {
                var now = DateTime.UtcNow;
                var ticket = new StubTicket
                {
                    Id = _nextTicketId++,
                    UserId = user.Id,
                    ClientId = clientId,
                    Subject = subject,
                    Message = message,
                    Status = TicketStatus.Open,
                    CreatedAtUtc = now,
                    UpdatedAtUtc = now
                };
                ticket.Operations.AddRange(operations);
                ticket.Files.AddRange(files);
                _tickets.Add(ticket);
                return ticket;
            }
        }

        public StubFile NewFile(string name, byte[] content)
        {
            lock (Sync)
            {
                return new StubFile { Id = _nextFileId++, Name = name, Content = content };
            }
        }

        /// <summary>The user's tickets, newest first.</summary>
        public List<StubTicket> GetTickets(StubUser user)
        {
            lock (Sync)
            {
                return _tickets.Where(t => t.UserId == user.Id).OrderByDescending(t => t.Id).ToList();
            }
        }

        /// <summary>A ticket of this user; another user's ticket counts as unknown.</summary>
        public StubTicket GetTicket(StubUser user, int id)
        {
            lock (Sync)
            {
                return _tickets.FirstOrDefault(t => t.Id == id && (user == null || t.UserId == user.Id));
            }
        }

        public StubMessage AddMessage(StubTicket ticket, bool fromAdmin, string senderName, string content, StubFile attachment, TicketStatus newStatus)
        {
            lock (Sync)
            {
                var now = DateTime.UtcNow;
                var message = new StubMessage
                {
                    Id = _nextMessageId++,
                    TicketId = ticket.Id,
                    IsFromAdmin = fromAdmin,
                    SenderName = senderName,
                    Content = content ?? string.Empty,
                    Attachment = attachment,
                    CreatedAtUtc = now
                };
                ticket.Messages.Add(message);
                ticket.Status = newStatus;
                ticket.UpdatedAtUtc = now;
                return message;
            }
        }

        public void SetStatus(StubTicket ticket, TicketStatus status)
        {
            lock (Sync)
            {
                ticket.Status = status;
                ticket.UpdatedAtUtc = DateTime.UtcNow;
            }
        }

        #endregion
    }
}
