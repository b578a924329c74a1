/*
 * Defines help content: a topic with an id, title, category name, body text and search keywords,
 * and a category that groups topics under a name.
 */
using System.Collections.Generic;

namespace Talrovik.Models
{
    public class HelpTopic
    {
        public string Id { get; set; } = "";

        public string Title { get; set; } = "";

        public string Category { get; set; } = "";

        public string Content { get; set; } = "";

        public List<string> Keywords { get; set; } = new();
    }

    public class HelpCategory
    {
        public string Name { get; set; } = "";

        public List<HelpTopic> Topics { get; set; } = new();
    }
}
