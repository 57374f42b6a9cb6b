/*
 * Groups consecutive tutorial events shown by one bubble, together with the info type that picks
 * its prefab.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Bellanor
{
    public class TutorialInfoData
    {
        public eTutorialInfoType infoType;
        public List<TutorialEvent> events = new List<TutorialEvent>();
    }
}
