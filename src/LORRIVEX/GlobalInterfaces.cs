/*
 * Declares small contracts for carriable, pooled, overnight-run and world-serialized objects; none
 * holds state, and each member is a callback that implementing types answer.
 */
using System;

namespace LORRIVEX
{
    public interface IPlayerCarriable
    {
        void OnPlayerGrabbed();
        void OnPlayerDropped();
        void OnHolstered(bool rightSide);
        void OnUnholstered();
        void OnHandSecondary();
    }

    public interface IPoolable
    {
        public void OnPoolInit(Action returnToPool);
    }

    public interface IRunOvernight
    {
        public void RunOvernight();
    }

    public interface IWorldSerializationParticipant
    {
        public void RegisterWorldSerialization(WorldSerializer serializer);
    }


}
