/*
 * Asset holding build release data (a release channel, a build number and an app id), created from
 * the Build menu.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "ReleaseSettings", menuName = "Build/Release Settings", order = 1)]
public class ReleaseSettings : ScriptableObject {
    public enum AppId {
        BETA,
        RELEASE
    }

    public enum ReleaseType {
        Patreon,
        Steam,
        Demo
    }

    public ReleaseType releaseType;
    public int build;
    public AppId appId;
}
