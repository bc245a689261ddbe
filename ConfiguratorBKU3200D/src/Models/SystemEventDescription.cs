/*
 * Holds text descriptions of system events keyed by numeric id and loads them from a
 * semicolon-separated UTF-8 text file. Descriptions are kept in a sorted dictionary, so
 * EventDescriptions enumerates them in ascending id order. Each id may appear only once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ConfiguratorBKU3200D.Models
{
    internal class SystemEventDescription
    {
        public int Id { get; protected set; }

        public string Description { get; protected set; }

        public SystemEventDescription(int id, string description)
        {
            Id = id;
            Description = description;
        }
    }

    internal class EventDescriptionRepository : IEventRepository
    {
        protected SortedDictionary<int, SystemEventDescription> eventDescriptions = new SortedDictionary<int, SystemEventDescription>();
        public IEnumerable<SystemEventDescription> EventDescriptions => eventDescriptions.Values;

        public SystemEventDescription GetEventDescription(int id)
        {
            // Throws KeyNotFoundException for an unknown id; call Contains first when the id may
            // be missing.
            return eventDescriptions[id];
        }

        public void Add(SystemEventDescription systemEvent)
        {
            // A second description with an existing id throws ArgumentException, and during Load
            // that also aborts the whole load.
            eventDescriptions.Add(systemEvent.Id, systemEvent);
        }

        public bool Contains(int id)
        {
            return eventDescriptions.ContainsKey(id);
        }

        public static EventDescriptionRepository Load(string fileName)
        {
            var repository = new EventDescriptionRepository();
            using (var sr = new System.IO.StreamReader(fileName, Encoding.UTF8))
            {

                // Reading continues while Peek reports another character; Peek returns -1 at end
                // of file.
                while (sr.Peek() > 0)
                {
                    var items = sr.ReadLine().Split(';').Select(s => s.Trim()).ToArray();
                    if (items.Length >= 2)
                    {
                        // Only the first two trimmed fields are used and extra fields are ignored,
                        // so "12 ; text ; x" stores id 12 with "text". Lines with fewer than two
                        // fields are skipped, while a non-numeric id makes int.Parse throw.
                        repository.Add(new SystemEventDescription(int.Parse(items[0]), items[1]));
                    }

                }
            }
            return repository;
        }
    }
}
