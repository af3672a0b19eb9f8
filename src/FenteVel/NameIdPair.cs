namespace FenteVel
{
    /// <summary>
    /// Pairs a display name with a numeric id, such as a region or language code; ToString returns
    /// only the name, so list controls show the name alone. Two pairs are equal when both id and
    /// name are, so a combo box finds an item from a new pair.
    /// </summary>
    public class NameIdPair
    {
        public int Id { get; private set; }

        public string Name { get; private set; }

        public NameIdPair(int id, string name)
        {
            this.Id = id;
            this.Name = name;
        }

        public override string ToString()
        {
            return this.Name;
        }

        public override bool Equals(object obj)
        {
            NameIdPair other = obj as NameIdPair;
            return other != null && other.Id == this.Id && other.Name == this.Name;
        }

        public override int GetHashCode()
        {
            return this.Id;
        }
    }
}
