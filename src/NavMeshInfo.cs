/*
 * Edit-mode marker for a navigation point. Every frame it scales the object to 3 if spawnable or 2
 * otherwise, and colours its sprite by floor id: yellow for the tavern, blue for the barman and
 * green for any other id. It needs a SpriteRenderer on the same object.
 */
using System.Xml.XPath;
using UnityEngine;

namespace Bellanor
{
    [ExecuteInEditMode]
    public class NavMeshInfo : MonoBehaviour
    {
        public bool spawnable;
        public eFloorId id = eFloorId.eTavern;

        public NavMeshInfo()
        {

        }

        public void Update()
        {
            SpriteRenderer r = GetComponent<SpriteRenderer>();
            if (spawnable)
            {
                transform.localScale = new Vector3(3, 3);
            }else
            {
                transform.localScale = new Vector3(2, 2);
            }
            switch (id)
            {
                case eFloorId.eTavern:
                    r.color = Color.yellow;
                    break;
                case eFloorId.eBarMan:
                    r.color = Color.blue;
                    break;
                default:
                    r.color = Color.green;
                    break;
            }

        }
    }
}
