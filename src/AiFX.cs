/*
 * Component that only exposes a public particle effect object field.
 */
using UnityEngine;

public class AiFx : MonoBehaviour
{
  public GameObject particlesFx;
}
