/*
 * Describes a numbered, named port, and its display text adds a busy marker after the name when
 * IsOpen is true.
 */
namespace ConfiguratorBKU3200D.Models
{
    internal class Port
    {
        public int Id { get; set; }
        public bool IsOpen { get; set; }

        public string Name { get; set; }

        public Port(int id, string name, bool isOpen)
        {
            Id = id;
            Name = name;
            IsOpen = isOpen;
        }

        public override string ToString()
        {
            return IsOpen ? Name + "(Занят)" : Name;
        }
    }
}
