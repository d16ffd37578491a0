namespace GardaLin.Tests
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.IO;
    using System.Reflection;
    using System.Resources;
    using Xunit;

    /// <summary>
    /// WPF does not run here, so the views are checked in the built program's resources: MainWindow
    /// loads both palette dictionaries by URI at run time and swallows a missing one silently.
    /// </summary>
    public class CompiledViewsTests
    {
        /// <summary>
        /// The window and both dictionaries are compiled under the names MainWindow's URIs give.
        /// </summary>
        [Fact]
        public void ProgramHoldsTheWindowAndBothPaletteDictionaries()
        {
            Assembly program = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "GardaLin.exe"));
            List<string> names = new List<string>();
            using (Stream stream = program.GetManifestResourceStream("GardaLin.g.resources"))
            using (ResourceReader reader = new ResourceReader(stream))
            {
                IDictionaryEnumerator entries = reader.GetEnumerator();
                while (entries.MoveNext())
                {
                    names.Add((string)entries.Key);
                }
            }

            Assert.Contains("mainwindow.baml", names);
            Assert.Contains("resources/icc%20resources_normal.baml", names);
            Assert.Contains("resources/icc%20resources_highcontrast.baml", names);
        }
    }
}
