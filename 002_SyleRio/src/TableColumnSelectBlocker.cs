using UnityEngine;

// Mark a raycast hit with this script to prevent the select row column from firing a hover event.
// This is useful for cases where we don't want a select-able row to trigger its hover functions (e.g. mouseover a dropdown object)
public class TableColumnSelectBlocker : MonoBehaviour
{
}
