/*
 * Makes the bed a station with four slots, each 0.5 off its centre in x and z and 0.6 up, turned
 * 180° about y, and adds an animation manager beside the instance manager. The station component
 * is added to the existing bed object and gets its template and box size by field name.
 */
using LORRIVEX;
using StandIn;
using UnityEngine;

namespace Example
{
    public partial class SceneBuilder
    {
        public LORRIVEXStationTemplate bedStationTemplate;
        public LORRIVEXStationObject bedStation;
        public LORRIVEXAnimationManager animationManager;

        private void BuildStations()
        {
            animationManager = lorrivex.gameObject.AddComponent<LORRIVEXAnimationManager>();

            bedStationTemplate = ScriptableObject.CreateInstance<LORRIVEXStationTemplate>();
            bedStationTemplate.name = "Bed station";
            foreach (Vector2 place in new[] { new Vector2(-0.5f, -0.5f), new Vector2(0.5f, -0.5f), new Vector2(-0.5f, 0.5f), new Vector2(0.5f, 0.5f) })
            {
                bedStationTemplate.slots.Add(new LORRIVEXStationTemplate.Slot { position = new Vector3(place.x, 0.6f, place.y), rotation = new Vector3(0f, 180f, 0f) });
            }

            // Motion set 1 is also assigned as the idle animation.
            bedStationTemplate.setAnimationMotionSet = 1;
            bedStationTemplate.alsoAssignAsIdleAnimation = true;
            bedStationTemplate.delayJumpAnimationTime = 0.2f;
            bedStationTemplate.jumpTransitionTime = 0.5f;

            // The bed object must already exist when this runs.
            bedStation = bed.gameObject.AddComponent<LORRIVEXStationObject>();
            Host.Set(bedStation, "template", bedStationTemplate);
            Host.Set(bedStation, "boxSize", new Vector3(2.2f, 1.2f, 2.2f));
        }
    }
}
