/*
 * An empty MonoBehaviour that adds no fields, callbacks or behaviour to its GameObject.
 */
using UnityEngine;

public class PlayerBed : MonoBehaviour {

}
