/*
 * Reads the named CSV files under a base folder into lists of at most ten comma-separated fields
 * each, skipping files that are missing or empty and lines that are blank.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace RecordImporter
{
    public class VZLogonsActivityFileReader
    {
        public List<List<string>> Read(string basePath, List<string> fileNames)
        {
            var allLines = new List<List<string>>();
            foreach (var fileName in fileNames)
            {
                var fullPath = Path.Combine(basePath, fileName);
                if (!File.Exists(fullPath))
                {
                    Console.WriteLine($"File not found: {fullPath}");
                    continue;
                }

                // Lines are read lazily one file at a time; the first MoveNext both detects an
                // empty file and positions on the first line for the do-while loop.
                var lines = File.ReadLines(fullPath).GetEnumerator();
                if (!lines.MoveNext())
                {
                    Console.WriteLine("File is empty.");
                    continue;
                }

                do
                {
                    var line = lines.Current;

                    if (!string.IsNullOrWhiteSpace(line))
                    {
                        var parts = line.Split(',');
                        // Each line is cut into groups of ten fields, matching the ten columns of
                        // the activity table; a line with 23 fields yields sets of 10, 10 and 3.
                        for (int i = 0; i < parts.Length; i += 10)
                        {
                            List<string> set = new List<string>();
                            for (int j = i; j < i + 10 && j < parts.Length; j++)
                            {
                                set.Add(parts[j]);
                            }
                            allLines.Add(set);
                        }
                    }
                }
                while (lines.MoveNext());
            }

            return allLines;
        }
    }
}
