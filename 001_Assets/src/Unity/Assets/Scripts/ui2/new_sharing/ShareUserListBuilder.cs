/*
 * Binds ShareUserModel items to reusable ShareUserView rows in the sharing list.
 */
using UnityEngine;
using vitro;

public class ShareUserListBuilder : ReusableItemController5<ShareUserModel, ShareUserView>
{
    public ShareUserListBuilder() : base() { }
}
