/*
 * Plain data holders for a parsed Workshop item: its id, its title and its required items, each
 * with an id and a display name.
 */
using System.Collections.Generic;

namespace SamModOrganizer
{
    public class WorkshopModInfo
    {
        public string Id { get; set; }
        public string Title { get; set; }
        /// <summary>
        /// Starts as an empty list, so parsers can add to it without a null check.
        /// </summary>
        public List<WorkshopDependency> Required { get; set; } = new();
    }

    public class WorkshopDependency
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }
}
