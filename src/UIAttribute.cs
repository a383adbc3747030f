namespace Norvilin.Robobase { [System.Serializable] public class UIAttribute { public float x; public float y; } }
