/*
 * Wraps a plain string so it can be offered wherever an IGotName item is expected.
 */
using UnityEngine;

    public class StringWrapper : IGotName {
         public StringWrapper(string name){
            this.name = name;
        }
        public string name { get; private set; }
        public string nameStr { get {return name;} } 
    }
