using System;
namespace Norvilin.Robobase { [Serializable] public class Trigger { } }
