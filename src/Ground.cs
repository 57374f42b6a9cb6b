/*
 * Plain component that holds a nav mesh root transform, a layouts file name and a debug material,
 * with no behaviour of its own.
 */
using UnityEngine;

namespace Bellanor
{
    public class Ground : MonoBehaviour {

        public Transform NavMeshRoot;
        public string JsonLayoutsFilename;
        public Material debugMaterial;

    }
}
