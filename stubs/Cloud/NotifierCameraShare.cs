// Part of the cloud stand-in (see CloudServer.cs, NotifierServer.cs): the notifier's camera share operation (op 4), as
// amazon.lib.Notifier.NetworkClient sends it: arg 3 the command (Join, SlaveBreak, MasterBreak, Swap), arg 4 the master's
// actor id, arg 5 the slave's. The notifier keeps who follows whom in the actors' properties (ActorFlags' Master bit,
// MasterCameraActorID), sends the changed properties to the whole room (the actors concerned too) and then a camera
// position event without an actor id, on which each client settles its users' camera share states.
using System.Collections.Generic;
using System.Linq;
using Notifier.protocol;

namespace Cloud
{
	static class NotifierCameraShare
	{
		const int ActorFlags = 2, MasterCameraActorID = 3, MasterFlag = 8;

		[NotifierOperation(OperationEnum.CameraShare)]
		static void CameraShare(NotifierServer notifier, NotifierServer.Actor actor, Msg msg)
		{
			var args = msg.args != null ? ObjItemList.Deserialize(msg.args).toDictionary() : new Dictionary<int, Obj>();
			var room = notifier.Others(actor);
			room.Add(actor);
			NotifierServer.Actor master = args.ContainsKey((int)ArgId.CameraShareMaster) ? room.FirstOrDefault(a => a.Id == args[(int)ArgId.CameraShareMaster].asInt.val) : null;
			NotifierServer.Actor slave = args.ContainsKey((int)ArgId.CameraShareSlave) ? room.FirstOrDefault(a => a.Id == args[(int)ArgId.CameraShareSlave].asInt.val) : null;
			if (!args.ContainsKey((int)ArgId.CameraShareCommand) || master == null || slave == null || (actor != master && actor != slave))
			{
				actor.SendMsg(new Msg { operation = msg.operation, returnCode = new ObjInt((int)ReturnEnum.OperationNotAllowedInCurrentState) });
				return;
			}
			var changed = new HashSet<NotifierServer.Actor>();
			switch ((CameraShareCommandEnum)args[(int)ArgId.CameraShareCommand].asInt.val)
			{
				case CameraShareCommandEnum.Join:
					follow(slave, master.Id, changed);
					setMaster(master, true, changed);
					break;
				case CameraShareCommandEnum.SlaveBreak:
					follow(slave, 0, changed);
					if (!room.Any(a => masterOf(a) == master.Id))
						setMaster(master, false, changed);
					break;
				case CameraShareCommandEnum.MasterBreak:
					foreach (var a in room.Where(a => masterOf(a) == master.Id))
						follow(a, 0, changed);
					setMaster(master, false, changed);
					break;
				case CameraShareCommandEnum.Swap:
					// the slave leads: the master and its other followers follow it
					foreach (var a in room.Where(a => masterOf(a) == master.Id && a != slave))
						follow(a, slave.Id, changed);
					follow(slave, 0, changed);
					setMaster(master, false, changed);
					follow(master, slave.Id, changed);
					setMaster(slave, true, changed);
					break;
			}
			actor.SendMsg(new Msg { operation = msg.operation });
			foreach (var a in changed)
			{
				var props = ObjItemList.New();
				props.items.Add(new ObjItem(ActorFlags, a.Props[ActorFlags]));
				props.items.Add(new ObjItem(MasterCameraActorID, a.Props[MasterCameraActorID]));
				var sent = new Msg { eventCode = new ObjInt((int)EventEnum.Props), actorId = new ObjInt(a.Id), args = ObjItemList.SerializeToBytes(props) };
				foreach (var to in room)
					to.SendMsg(sent);
			}
			foreach (var to in room)
				to.SendMsg(new Msg { eventCode = new ObjInt((int)EventEnum.CameraPosition) });
			CloudServer.Log("notifier: camera share " + (CameraShareCommandEnum)args[(int)ArgId.CameraShareCommand].asInt.val + " master " + master.Id + " slave " + slave.Id);
		}

		static int masterOf(NotifierServer.Actor a)
		{
			Obj id;
			return a.Props.TryGetValue(MasterCameraActorID, out id) && id.asInt != null ? id.asInt.val : 0;
		}

		static void follow(NotifierServer.Actor a, int masterId, HashSet<NotifierServer.Actor> changed)
		{
			a.Props[MasterCameraActorID] = new Obj(masterId);
			setMaster(a, (flags(a) & MasterFlag) != 0, changed);
			changed.Add(a);
		}

		static void setMaster(NotifierServer.Actor a, bool master, HashSet<NotifierServer.Actor> changed)
		{
			a.Props[ActorFlags] = new Obj(master ? flags(a) | MasterFlag : flags(a) & ~MasterFlag);
			if (!a.Props.ContainsKey(MasterCameraActorID))
				a.Props[MasterCameraActorID] = new Obj(0);
			changed.Add(a);
		}

		static int flags(NotifierServer.Actor a)
		{
			Obj f;
			return a.Props.TryGetValue(ActorFlags, out f) && f.asInt != null ? f.asInt.val : 0;
		}
	}
}
