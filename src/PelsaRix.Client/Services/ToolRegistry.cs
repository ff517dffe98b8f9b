using System;
using System.Collections.Generic;
using System.Linq;

namespace PelsaRix.Client.Services
{
    /// <summary>
    /// Defines a tool/feature that can be registered dynamically.
    /// </summary>
    public class ToolDefinition
    {
        public string ViewKey { get; }
        public string Title { get; }
        public string IconPath { get; }
        public PageCategory Category { get; }
        public string SubTitle { get; }
        public string Description { get; }
        public object NavigationParameter { get; }
        public Func<bool> CanNavigate { get; }
        public Action FallbackAction { get; }

        public ToolDefinition(
            string viewKey,
            string title,
            string iconPath,
            PageCategory category,
            string subTitle = "",
            string description = "",
            object navigationParameter = null,
            Func<bool> canNavigate = null,
            Action fallbackAction = null)
        {
            ViewKey = viewKey;
            Title = title;
            IconPath = iconPath;
            Category = category;
            SubTitle = subTitle;
            Description = description;
            NavigationParameter = navigationParameter;
            CanNavigate = canNavigate;
            FallbackAction = fallbackAction;
        }
    }

    /// <summary>
    /// Registry for tools/features.
    /// </summary>
    public static class ToolRegistry
    {
        /// <summary>
        /// Not locked: Register must not run at the same time as the readers.
        /// </summary>
        private static readonly List<ToolDefinition> _tools = new List<ToolDefinition>();

        /// <summary>
        /// Register a new tool. Safe to call multiple times - duplicates are ignored.
        /// </summary>
        public static void Register(ToolDefinition tool)
        {
            // Duplicates are matched on Title and Category only. A second tool with the same title
            // in the same category is dropped even if its ViewKey differs; the first registration
            // wins.
            if (!_tools.Any(t => t.Title == tool.Title && t.Category == tool.Category))
            {
                _tools.Add(tool);
            }
        }

        /// <summary>
        /// Get all tools for a specific category.
        /// </summary>
        public static IReadOnlyList<ToolDefinition> GetByCategory(PageCategory category)
        {
            // Returns a copy in registration order; later registrations do not show up in it.
            return _tools.Where(t => t.Category == category).ToList().AsReadOnly();
        }

        /// <summary>
        /// Get all registered tools.
        /// </summary>
        public static IReadOnlyList<ToolDefinition> GetAll()
        {
            // Unlike GetByCategory, this is a live view. Later registrations appear in it, and
            // registering while it is being enumerated makes the enumeration throw.
            return _tools.AsReadOnly();
        }
    }
}
