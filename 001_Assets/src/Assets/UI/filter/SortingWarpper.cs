/*
 * Pairs a display name with a marker sorting option so the sort can be listed and picked through
 * IGotName.
 */
using UnityEngine;

    public class SortingWarpper : IGotName {
         public SortingWarpper(string name,MarkerSortingFilter.eSortings sort){
            this.name = name;
            this.sort = sort;
        }
        public string name { get; private set; }
        public MarkerSortingFilter.eSortings sort { get; private set; }
        public string nameStr { get {return name;} } 
    }
