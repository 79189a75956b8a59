// Stands in for the DaldaRa chat server (the app's backend, which can't be had here): contacts,
// friend requests, the block list, presence and groups with their system messages.
using System.Text.Json.Nodes;

namespace DaldaRaServer;

record UserReq(int UserId, string? Remark, bool Blocked);
record UsernameReq(string? Mobile);
record ApplyReq(int ApplyId, string? Remark);
record GroupReq(int GroupId);
record GroupCreateReq(string? Name, List<int>? UserIds);

public sealed partial class Store
{
    Group MemberGroup(int uid, int id)
    {
        var g = GroupOf(id);
        return g.Members.Contains(uid) ? g : throw Forbidden("你不是该群成员");
    }

    /// <summary>Creates a group owned by owner with the invited members, its 1101 system message
    /// and sessions for everyone.</summary>
    int CreateGroup(int owner, string name, IEnumerable<int> invited, int id = 0, bool push = true)
    {
        var others = invited.Where(x => x != owner).Distinct().ToList();
        var g = new Group { Id = id > 0 ? id : _nextGroup++, OwnerId = owner, Name = name, Members = [owner, .. others] };
        Groups[g.Id] = g;
        var members = new JsonArray(others.Select(x => (JsonNode)new JsonObject { ["id"] = x, ["nickname"] = Users[x].Nickname }).ToArray());
        Post(ConvOf(owner, 2, g.Id), 0, 1101, new JsonObject { ["owner_name"] = Users[owner].Nickname, ["members"] = members }, owner, push: push);
        if (push) foreach (var m in g.Members) Push(m, "im.group.apply", Api.Empty);
        return g.Id;
    }

    internal void MapSocial(Api api)
    {
        // === Contacts ===
        api.Post<object>("contact/list", (uid, _) => new
        {
            Items = FriendsOf(uid).Select(f => Users[f.Key]).Select(u => new
            {
                UserId = u.Id, u.Nickname, Remark = RemarkOf(uid, u.Id), u.Motto, u.Avatar, u.Gender, IsOnline = IsOnline(u.Id) ? 1 : 0,
            }).ToList(),
        });

        api.Post<UsernameReq>("contact/search", (_, r) =>
        {
            var name = (r.Mobile ?? "").Trim();
            var u = Users.Values.FirstOrDefault(x => x.Mobile.Equals(name, StringComparison.OrdinalIgnoreCase))
                ?? throw NotFound("没有找到这个用户");
            return new { UserId = u.Id, u.Nickname, u.Mobile, u.Avatar };
        });

        api.Post<UserReq>("contact/detail", (uid, r) =>
        {
            var u = UserOf(r.UserId);
            var remark = RemarkOf(uid, u.Id);
            return new
            {
                UserId = u.Id, u.Nickname, u.Avatar, Relation = u.Id == uid ? 0 : IsFriend(uid, u.Id) ? 2 : 1,
                ContactRemark = remark, Remark = remark, u.Motto, u.Gender, u.Mobile,
            };
        });

        api.Post<UserReq>("contact/edit-remark", (uid, r) =>
        {
            if (!IsFriend(uid, r.UserId)) throw NotFound("对方不是你的好友");
            FriendsOf(uid)[r.UserId] = (r.Remark ?? "").Trim();
            return Api.Empty;
        });

        api.Post<UserReq>("contact/delete", (uid, r) =>
        {
            FriendsOf(uid).Remove(r.UserId);
            FriendsOf(r.UserId).Remove(uid);
            if (FindSession(uid, 1, r.UserId) is { } s) (s.Hidden, s.Unread) = (true, 0);
            return Api.Empty;
        });

        api.Post<UserReq>("contact/online-status", (_, r) => new { OnlineStatus = IsOnline(UserOf(r.UserId).Id) ? "Y" : "N" });

        api.Post<object>("contact/blocked", (uid, _) => new
        {
            Items = Blocks.Where(b => b.By == uid).Select(b => Users[b.Whom])
                .Select(u => new { UserId = u.Id, u.Nickname, u.Avatar, Remark = RemarkOf(uid, u.Id) }).ToList(),
        });

        api.Post<UserReq>("contact/set-blocked", (uid, r) =>
        {
            UserOf(r.UserId);
            if (r.UserId == uid) throw Bad("不能拉黑自己");
            if (r.Blocked) Blocks.Add((uid, r.UserId)); else Blocks.Remove((uid, r.UserId));
            return Api.Empty;
        });

        // === Friend requests ===
        api.Post<UserReq>("contact-apply/create", (uid, r) =>
        {
            UserOf(r.UserId);
            if (r.UserId == uid) throw Bad("不能添加自己为好友");
            if (IsFriend(uid, r.UserId)) throw new ApiError(409, "对方已经是你的好友");
            var apply = Applies.FirstOrDefault(a => a.From == uid && a.To == r.UserId && a.Status == 0);
            if (apply == null) Applies.Add(apply = new Apply { Id = _nextApply++, From = uid, To = r.UserId });
            (apply.Remark, apply.CreatedAt, apply.Seen) = ((r.Remark ?? "").Trim(), Now, false);
            Push(r.UserId, "im.contact.apply", Api.Empty);
            return Api.Empty;
        });

        api.Post<object>("contact-apply/list", (uid, _) =>
        {
            var pending = Applies.Where(a => a.To == uid && a.Status == 0).OrderByDescending(a => a.CreatedAt).ToList();
            pending.ForEach(a => a.Seen = true);
            return new
            {
                Items = pending.Select(a => new
                {
                    a.Id, UserId = a.From, Users[a.From].Nickname, Users[a.From].Avatar, a.Remark, CreatedAt = Time(a.CreatedAt),
                }).ToList(),
            };
        });

        api.Post<ApplyReq>("contact-apply/accept", (uid, r) =>
        {
            var a = Applies.FirstOrDefault(x => x.Id == r.ApplyId && x.To == uid && x.Status == 0)
                ?? throw NotFound("好友申请不存在或已处理");
            a.Status = 1;
            FriendsOf(uid)[a.From] = (r.Remark ?? "").Trim();
            FriendsOf(a.From).TryAdd(uid, "");
            foreach (var back in Applies.Where(x => x.From == uid && x.To == a.From && x.Status == 0)) back.Status = 1;
            Push(a.From, "im.contact.apply", Api.Empty);
            Push(uid, "im.contact.apply", Api.Empty);
            return Api.Empty;
        });

        api.Post<ApplyReq>("contact-apply/decline", (uid, r) =>
        {
            var a = Applies.FirstOrDefault(x => x.Id == r.ApplyId && x.To == uid && x.Status == 0)
                ?? throw NotFound("好友申请不存在或已处理");
            a.Status = 2;
            Push(a.From, "im.contact.apply", Api.Empty);
            return Api.Empty;
        });

        api.Post<object>("contact-apply/unread-num", (uid, _) =>
        {
            var n = Applies.Count(a => a.To == uid && a.Status == 0 && !a.Seen);
            return new { UnreadNum = n, Num = n };
        });

        // === Groups (no notice endpoints: notices are messages) ===
        api.Post<object>("group/list", (uid, _) => new
        {
            Items = Groups.Values.Where(g => g.Members.Contains(uid))
                .Select(g => new { GroupId = g.Id, GroupName = g.Name, g.Profile, g.Avatar }).ToList(),
        });

        api.Post<GroupReq>("group/detail", (uid, r) =>
        {
            var g = MemberGroup(uid, r.GroupId);
            return new
            {
                // The app's GroupDetailResponse reads group_profile / group_avatar (group/list keeps profile / avatar).
                GroupId = g.Id, GroupName = g.Name, GroupProfile = g.Profile, GroupAvatar = g.Avatar, IsDisturb = FindSession(uid, 2, g.Id)?.IsDisturb ?? 0,
                g.OwnerId, MemberNum = g.Members.Count, Notice = new { Content = "", CreatedAt = "", UpdatedAt = "" },
            };
        });

        api.Post<GroupReq>("group/member-list", (uid, r) => new
        {
            Items = MemberGroup(uid, r.GroupId).Members.Select(m => Users[m]).Select(u => new
            {
                UserId = u.Id, u.Nickname, Remark = RemarkOf(uid, u.Id), u.Avatar, Leader = u.Id == Groups[r.GroupId].OwnerId ? 1 : 0,
            }).ToList(),
        });

        api.Post<GroupCreateReq>("group/create", (uid, r) =>
        {
            var name = (r.Name ?? "").Trim();
            if (name.Length is 0 or > 30) throw Bad("群名称须为 1-30 个字符");
            var ids = (r.UserIds ?? []).Where(x => x != uid).Distinct().ToList();
            if (ids.Any(x => !Users.ContainsKey(x) || !IsFriend(uid, x))) throw Bad("只能邀请好友入群");
            return new { GroupId = CreateGroup(uid, name, ids) };
        });

        // Leaving: 1103 to the rest; an owner hands the group to the oldest remaining member (1113).
        api.Post<GroupReq>("group/secede", (uid, r) =>
        {
            var g = MemberGroup(uid, r.GroupId);
            var c = ConvOf(uid, 2, g.Id);
            g.Members.Remove(uid);
            Sessions.GetValueOrDefault(uid)?.Remove((2, g.Id));
            var me = Users[uid].Nickname;
            if (g.Members.Count == 0) Groups.Remove(g.Id);
            else
            {
                Post(c, 0, 1103, new JsonObject { ["owner_name"] = me }, uid);
                if (g.OwnerId == uid)
                {
                    g.OwnerId = g.Members[0];
                    Post(c, 0, 1113, new JsonObject { ["old_owner_name"] = me, ["new_owner_name"] = Users[g.OwnerId].Nickname }, uid);
                }
            }
            foreach (var m in g.Members.Append(uid)) Push(m, "im.group.apply", Api.Empty);
            return Api.Empty;
        });
    }
}
