/*
 * Declares a MonoBehaviour component with no fields or behaviour of its own.
 */
using amazon.lib;
using aux;
using iGUI;
using UnityEngine;
using vim.team;

internal class RequestsService : MonoBehaviour
{
}
