/*
 * Carries the parts of a parsed web query: a path, its object and worklist types, path filters,
 * comparison values and general filters.
 */
using System;
using System.Collections.Generic;

namespace Dravonor.Synapse.Shared.Models
{
    public class WebQueryUrlParameters
    {
        public string Path;
        
        public ObjectType PathType;
        
        public WorklistType FolderType;
       
        /// <summary>
        /// The two readonly lists start empty, so callers add pairs instead of assigning;
        /// ComparisonKeyValues has no initializer and stays null until set.
        /// </summary>
        public readonly List<Tuple<string, string>> PathFilterKeyValues = new List<Tuple<string, string>>();
        
        public Tuple<string, List<string>> ComparisonKeyValues;
        
        public readonly List<Tuple<string, string>> FilterKeyValues = new List<Tuple<string, string>>();
        
    }
}
