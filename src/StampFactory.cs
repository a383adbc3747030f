/*
 * Creates stamps with the born time set at creation and an optional mark; SeqId is left at 0.
 */
using System;

namespace Norvilin.Robobase
{
    public static class StampFactory
    {
        public static Stamp<T> Make<T>(T obj)
        {
            var res = new Stamp<T> {Data = obj};
            res.SetBornTime();
            return res;
        }

        public static Stamp<T> MakeWithMark<T>(T obj, int mark)
        {
            var res = new Stamp<T>() {Data = obj};
            res.SetBornTime();
            res.Mark = mark;
            return res;
        }

        public static dynamic MakeByType(object data, Type type)
        {
            // ChangeType throws unless data converts to type; the dynamic argument binds Make at
            // run time, giving a Stamp of that type.
            var cData = Convert.ChangeType(data, type);
            return Make((dynamic) cData);
        }
    }
}
