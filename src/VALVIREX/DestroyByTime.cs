using UnityEngine;

namespace VALVIREX
{
    public class DestroyByTime : MonoBehaviour
    {
        public float time;
        // Start is called once before the first execution of Update after the MonoBehaviour is created
        void Start()
        {
            // Delay is in seconds counted from Start; the object is removed once it elapses.
            Destroy(gameObject, time);
        }
    }
}
