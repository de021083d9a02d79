/*
 * Declares an empty Unity component that has no fields or methods.
 */
using UnityEngine;
using UrlParameters.Data;
public class SheetsURLUpdate : MonoBehaviour {
    
}
