/*
 * Pairs a name with a version, both fixed at construction; ToString returns only the name, so
 * displays show no version.
 */
using System;

namespace FenteVel
{
    public class NameVersionPair
    {
        public string Name { get; private set; }

        public Version Version { get; private set; }

        public NameVersionPair(string name, Version version)
        {
            this.Name = name;
            this.Version = version;
        }

        public override string ToString()
        {
            return this.Name;
        }
    }
}
