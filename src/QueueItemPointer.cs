/*
 * Relays pointer enter and exit on its GameObject to two assignable callbacks; a callback left
 * null is simply skipped.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace CommandQueue;

internal sealed class QueueItemPointer : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    internal Action onEnter;
    internal Action onExit;

    public void OnPointerEnter(PointerEventData eventData) => onEnter?.Invoke();
    public void OnPointerExit(PointerEventData eventData) => onExit?.Invoke();
}
