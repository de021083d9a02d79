/*
 * Wraps a BaseNotification's iGUIContainer so that NotificationViewer can list, order and parent
 * it, and carries the remaining fade time. Equality is by source. Ordering is by FadeTimer
 * ascending, which lets the viewer find the row closest to fading.
 */
using UnityEngine;
using iGUI;
using System;

public class NotificationModel : IComparable<NotificationModel>, IEquatable<NotificationModel> {

    public iGUIContainer contentHolder;

    public Action<NotificationModel> OnClose = (NotificationModel a) => { };

    public NotificationModel()
    {

    }

    public NotificationModel(BaseNotification source)
    {
        Init(source);
    }

    int IComparable<NotificationModel>.CompareTo(NotificationModel other)
    {
        // Smaller remaining time sorts first: 3.5 against 12 returns -1.
        if (other.FadeTimer > FadeTimer)
        {
            return -1;
        }
        else if (other.FadeTimer == FadeTimer)
        {
            return 0;
        }
        return 1;
    }

    public BaseNotification Source
    {
        get;
        private set;
    }

    public void SetParent(Transform newParent)
    {
        contentHolder.transform.parent = newParent;
    }

    public void SetOrder(int order)
    {
        contentHolder.order = order;
    }

    public Rect Rect
    {
        get { return contentHolder.rect; }
    }
    public float FadeTimer
    {
        get; set;
    }
    public void Close()
    {
        OnClose(this);
    }

    public void Init(BaseNotification source)
    {
        if(source == null)
        {
            // A null source leaves the model without a content holder.
            return;
        }
        Source = source;
        contentHolder = source.GetComponent<iGUIContainer>();
        contentHolder.setWidth(1f);
    }

    public bool Equals(NotificationModel obj)
    {
        if (obj == null || GetType() != obj.GetType())
        {
            return false;
        }
        // Two models are equal when they are the same type and their sources are equal.
        return Source.Equals(obj.Source);
    }

}
