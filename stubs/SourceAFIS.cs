// Stand-in for SourceAFIS (a fingerprint matcher that no served package provides): a template is
// the image shrunk to a 16x16 grey grid, and two templates match when their mean difference is small.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace SourceAFIS.Simple
{
    public class Fingerprint
    {
        public Bitmap AsBitmap { get; set; }
        internal byte[] Template;
    }

    public class Person
    {
        public List<Fingerprint> Fingerprints { get; } = new List<Fingerprint>();
    }

    public class AfisEngine
    {
        private const int Size = 16;
        private const double Threshold = 12;

        public void Extract(Person person)
        {
            foreach (var fp in person.Fingerprints)
                using (var small = new Bitmap(fp.AsBitmap, Size, Size))
                    fp.Template = Enumerable.Range(0, Size * Size)
                        .Select(i => (byte)(small.GetPixel(i % Size, i / Size).GetBrightness() * 255)).ToArray();
        }

        public IEnumerable<Person> Identify(Person probe, IEnumerable<Person> candidates)
        {
            return candidates.Where(c => c.Fingerprints.Any(fp => probe.Fingerprints.Any(p => Distance(p, fp) < Threshold)));
        }

        private static double Distance(Fingerprint a, Fingerprint b)
        {
            return a.Template.Zip(b.Template, (x, y) => Math.Abs(x - y)).Average();
        }
    }
}
