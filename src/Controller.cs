/*
 * Base for per-unit controllers; every lifecycle and state hook is a virtual no-op, and GetState
 * returns null.
 */
using UnityEngine;

public abstract class Controller
{
    internal virtual void Initialize(){}

    internal virtual void Update() { }

    internal virtual void Dispose(){}

    internal virtual object GetState() { return null; }

    internal virtual void SetState(object state) { }
}
