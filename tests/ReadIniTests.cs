/*
 * Checks the three ReadIni loaders that fill a field dictionary: an XML file, a text file of
 * key@@@name lines and an XML resource embedded in the assembly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace Solvelin.Ace.Excel.Tests
{
    public class ReadIniTests
    {
        [Fact]
        public void FromXmlFile_AnswersFalseForMissingFileAndThrowsForBrokenOne()
        {
            var dic = new Dictionary<string, AFieldInfo>();
            // A missing file answers false instead of throwing.
            Assert.False(ReadIni.FromXmlFile(Path.Combine(Path.GetTempPath(), "no-such-map.xml"), dic));

            string file = Path.GetTempFileName();
            File.WriteAllText(file, "<Fields><Field m2k=\"Last\"");
            try
            {
                // Assert.Throws needs the exact type, so a broken file must surface as a plain
                // Exception naming the path.
                var ex = Assert.Throws<Exception>(() => ReadIni.FromXmlFile(file, dic));
                Assert.Contains(file, ex.Message);
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void FromDdeFile_SkipsCommentsAndThrowsOnARepeatedKey()
        {
            var dic = new Dictionary<string, AFieldInfo>();
            string file = Path.GetTempFileName();
            try
            {
                // The # line is skipped as a comment, and the key is stored lower-cased, so it is
                // found as mktdepthl.
                File.WriteAllText(file, "# Last@@@Comment\nMktDepthL@@@DepthLevel\n");
                Assert.True(ReadIni.FromDdeFile(file, dic));
                Assert.Equal("DepthLevel", dic["mktdepthl"].Name);
                Assert.Single(dic);

                // Reading the same file into the same dictionary again throws, as its key is
                // already there.
                Assert.Throws<Exception>(() => ReadIni.FromDdeFile(file, dic));
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void FromXmlResource_ReadsTheEmbeddedMap()
        {
            var dic = new Dictionary<string, AFieldInfo>();
            ReadIni.FromXmlResource("m2k2acef.xml", dic);

            // Keys are lower case here too: last maps to lastprice and carries the DivBy100 flag.
            Assert.Equal("lastprice", dic["last"].Name);
            Assert.True(dic["last"].DivBy100);
        }
    }
}
