"""Stand-in for the AI Bridge command line (bridge_cli.py) that BridgeQuotaReader runs as
`python -I bridge_cli.py <command>`, with a JSON body on stdin for some commands. It answers each
command of the reader's allow-list with the JSON its callers decode:

  quota --overview                         QuotaCard[]
  routing / save-routing (RoutingSettings) RoutingResponse
  add-agent <provider> <id>                the agent id
  auth claude --provider claude            exit 0 once the Claude agent is signed in
  budget-status / budget-wake / budget-wake-rest / budget-reset     BudgetResponse
  budget-ack / budget-allow ({Account, Day})                        BudgetActionResponse
  quota-resets / quota-reset ({Owner, Pool, Window, Agent, Day, Role, ResetAt})  ResetSnapshot

Routing settings, agents, weekly samples, acknowledgements, allowances and manual reset times live
in state.json in CODEX_ROSTER_BRIDGE_STATE (default: <local app data>/CodexRoster/bridge-stand-in).
Usage samples of the active Codex account come from `CodexRoster.exe --primary-budget-quota`
(through `mono` outside Windows); the exe is CODEX_ROSTER_EXE, default CodexRoster.exe beside this
file. Without it the cards and budget rest on the samples already kept. The bridge's own pools
(gemini, claude_gpt) come from the JSON file in CODEX_ROSTER_BRIDGE_POOLS (default: pools.json in
the state folder), written by whoever uses the stand-in:
  {"<agent>": {"gemini": {"five_hour": {"usedPercent": 13.7, "resetsAt": <unix seconds> | "resetsInMins": 180},
                          "weekly": {...}},
               "claude_gpt": {...}}}
Standard library only.
"""
import json
import os
import re
import subprocess
import sys
from datetime import datetime, timedelta

DAILY_RESERVE = 12  # percent of the weekly quota kept for each day left before the weekly reset
ROLES = ("primary", "secondary")
WINDOWS = ("minimum", "five_hour", "weekly")
TASK_FITS = (None, "any", "opus_preferred", "large_frontend")
OPERATORS = {">": float.__gt__, ">=": float.__ge__, "<": float.__lt__, "<=": float.__le__, "=": float.__eq__}
HERE = os.path.dirname(os.path.abspath(__file__))
POOLS = (("gemini", "Gemini"), ("claude_gpt", "Claude 與 GPT"))
WINDOW_LABELS = (("five_hour", "5 小時"), ("weekly", "每週"))


def state_dir():
    base = os.environ.get("LOCALAPPDATA") if os.name == "nt" else \
        os.environ.get("XDG_DATA_HOME") or os.path.join(os.path.expanduser("~"), ".local", "share")
    return os.environ.get("CODEX_ROSTER_BRIDGE_STATE") or os.path.join(base, "CodexRoster", "bridge-stand-in")


def load():
    try:
        with open(os.path.join(state_dir(), "state.json"), encoding="utf-8") as stream:
            return json.load(stream)
    except (OSError, ValueError):
        return {}


def save(state):
    os.makedirs(state_dir(), exist_ok=True)
    path = os.path.join(state_dir(), "state.json")
    with open(path + ".tmp", "w", encoding="utf-8") as stream:
        json.dump(state, stream, ensure_ascii=False, indent=1)
    os.replace(path + ".tmp", path)


def now():
    return datetime.now().astimezone()


def today():
    return now().strftime("%Y-%m-%d")


def instant(text):
    """Parses an ISO 8601 time as C# writes it ("o" or zzz offsets); None when absent or invalid."""
    if not isinstance(text, str):
        return None
    text = re.sub(r"(\.\d{6})\d+", r"\1", text.strip()).replace("Z", "+00:00")
    try:
        value = datetime.fromisoformat(text)
    except ValueError:
        return None
    return value if value.tzinfo else value.astimezone()


def sample():
    """Runs CodexRoster.exe --primary-budget-quota and returns the account id it sampled, or None."""
    exe = os.environ.get("CODEX_ROSTER_EXE") or os.path.join(HERE, "CodexRoster.exe")
    if not os.path.isfile(exe):
        return None
    try:
        run = subprocess.run(([] if os.name == "nt" else ["mono"]) + [exe, "--primary-budget-quota"],
                             capture_output=True, timeout=40, stdin=subprocess.DEVNULL)
        reading = json.loads(run.stdout.decode("utf-8-sig")) if run.returncode == 0 else None
    except (OSError, ValueError, subprocess.TimeoutExpired):
        return None
    taken = reading.get("sample") if isinstance(reading, dict) else None
    if not isinstance(taken, dict) or not taken.get("account_id"):
        return None
    windows = reading.get("windows") or {}
    state = load()  # read after the slow run so that writes made meanwhile are kept
    state.setdefault("samples", {})[taken["account_id"]] = {
        "at": now().isoformat(), "weekly": taken.get("remaining"), "five_hour": windows.get("five_hour"),
        "reset_at": taken.get("reset_at"), "has_five_hour": taken.get("has_five_hour")}
    state["active"] = taken["account_id"]
    save(state)
    return taken["account_id"]


def routing_settings(state):
    settings = state.get("routing") or {}
    return {"Image": settings.get("Image") or "primary:image", "PrimaryProfile": settings.get("PrimaryProfile") or "",
            "SecondaryProfile": settings.get("SecondaryProfile") or "", "Rules": settings.get("Rules") or []}


def roles(state):
    """The effective primary (saved, else the active desktop account) and secondary account ids."""
    settings = routing_settings(state)
    primary = settings["PrimaryProfile"] or state.get("active")
    secondary = settings["SecondaryProfile"] or None
    if secondary and primary and secondary.lower() == primary.lower():
        secondary = None
    return primary, secondary


def role_of(state, account):
    primary, secondary = roles(state)
    return "primary" if account == primary else "secondary" if account == secondary else "unassigned"


def live_resets(state):
    """Manual reset times still ahead; passed ones are dropped from the state."""
    current = now()
    kept = [r for r in state.get("resets", []) if (instant(r.get("ResetAt")) or current) > current]
    state["resets"] = kept
    return kept


def budget_account(state, account, role, fresh):
    day = today()
    taken = state.get("samples", {}).get(account) or {}
    marks = state.get("days", {}).get(day, {})
    manual = next((r["ResetAt"] for r in live_resets(state)
                   if (r["Owner"], r["Pool"], r["Window"]) == (account, "codex", "weekly")), None)
    reported = taken.get("reset_at")
    effective = manual or reported
    remaining = taken.get("weekly")
    days = threshold = daily = None
    warn = False
    reset = instant(effective)
    if reset is not None:
        days = max(min((reset - now()).days, 7), 1)
        threshold = DAILY_RESERVE * days
    if remaining is not None and days is not None and taken.get("has_five_hour") is not True:
        daily = max(remaining - threshold, 0)
        warn = remaining <= threshold
    if warn:
        # The remaining percent at the first warning of the day is what the warning reports.
        marks = state.setdefault("days", {}).setdefault(day, marks)
        marks.setdefault("warned", {}).setdefault(account, remaining)
    return {"Account": account, "Role": role, "Day": day,
            "Remaining": marks.get("warned", {}).get(account, remaining), "ApiRemaining": remaining,
            "DailyAvailable": daily, "ReserveDays": days if daily is not None else None,
            "HasFiveHour": taken.get("has_five_hour"), "Fresh": fresh == account,
            "EffectiveReset": effective, "ReportedReset": reported,
            "ResetSource": "manual" if manual else "system" if reported else None,
            "Threshold": threshold, "Days": days, "Paused": role == "secondary" and warn,
            "Override": account in marks.get("allowed", []), "Acknowledged": account in marks.get("acknowledged", []),
            "Warn": warn}


def budget_accounts(state, fresh=None):
    return [budget_account(state, account, role, fresh)
            for account, role in zip(roles(state), ROLES) if account]


def budget_response(command):
    fresh = None if command == "budget-reset" else sample()
    state = load()
    if command in ("budget-wake-rest", "budget-reset"):
        # Back from a long absence the day's warnings are shown again; a reset also drops allowances.
        marks = state.get("days", {}).get(today(), {})
        marks.pop("acknowledged", None)
        if command == "budget-reset":
            marks.pop("allowed", None)
            marks.pop("warned", None)
    accounts = budget_accounts(state, fresh)
    save(state)
    return {"Day": today(), "Accounts": accounts, "Error": None}


def budget_action(command, body):
    state = load()
    account, day = body.get("Account"), body.get("Day")
    role = role_of(state, account)
    if day != today():
        return {"Ok": False, "Error": "預算日期已變更，請重新整理。", "AccountState": None}
    if role == "unassigned":
        return {"Ok": False, "Error": "這個帳號不是主、副帳號。", "AccountState": None}
    marks = state.setdefault("days", {}).setdefault(day, {})
    listed = marks.setdefault("acknowledged" if command == "budget-ack" else "allowed", [])
    if account not in listed:
        listed.append(account)
    result = {"Ok": True, "Error": None, "AccountState": budget_account(state, account, role, None)}
    save(state)
    return result


def reset_snapshot(state, error=None, owner=None):
    primary, secondary = roles(state)
    role = role_of(state, owner) if owner else "unassigned"
    return {"Ok": error is None, "Error": error, "Day": today(), "Primary": primary, "Secondary": secondary,
            "Resets": [{k: r[k] for k in ("Owner", "Pool", "Window", "ResetAt")} for r in live_resets(state)],
            "AccountState": budget_account(state, owner, role, None) if role != "unassigned" else None}


def quota_reset(body):
    state = load()
    owner, pool, window, reset = body.get("Owner"), body.get("Pool"), body.get("Window"), body.get("ResetAt")
    if not all(isinstance(v, str) and v for v in (owner, pool, window)):
        return reset_snapshot(state, "缺少帳號或額度池。")
    if body.get("Day") != today() or body.get("Role") != role_of(state, owner):
        return reset_snapshot(state, "帳號或日期已變更，請重新整理。")
    if reset is not None and (instant(reset) is None or instant(reset) <= now()):
        return reset_snapshot(state, "重置時間必須是未來的時間。")
    resets = [r for r in live_resets(state) if (r["Owner"], r["Pool"], r["Window"]) != (owner, pool, window)]
    if reset is not None:
        resets.append({"Owner": owner, "Pool": pool, "Window": window, "Agent": body.get("Agent") or "", "ResetAt": reset})
    state["resets"] = resets
    save(state)
    return reset_snapshot(state, owner=owner)


def options(state):
    """Codex accounts the bridge has sampled, its text sources and image models."""
    primary, secondary = roles(state)
    samples = state.get("samples", {})

    def minimum(account):
        values = [v for v in (samples.get(account, {}).get("five_hour"), samples.get(account, {}).get("weekly")) if v is not None]
        return min(values) if values else None

    def note(account):
        left = minimum(account)
        return "尚未指定帳號" if not account else "尚無額度資料" if left is None else "最低剩餘 %g%%" % left

    profiles = [{"Id": a, "Name": a, "Available": True, "TargetOnly": False, "CanLogin": False,
                 "Note": "最後取樣 " + instant(s["at"]).strftime("%m/%d %H:%M")} for a, s in samples.items()]
    sources = [{"Id": "primary:gpt", "Name": "主 Codex", "Available": bool(primary), "TargetOnly": False,
                "CanLogin": False, "Note": note(primary)},
               {"Id": "secondary:gpt", "Name": "副 Codex", "Available": bool(secondary), "TargetOnly": False,
                "CanLogin": False, "Note": note(secondary)}]
    for agent in state.get("agents", []):
        sources.append({"Id": agent["id"] + ":sonnet", "Name": "Claude Sonnet（" + agent["id"] + "）",
                        "Available": agent.get("signed_in", False), "TargetOnly": True, "CanLogin": True,
                        "Note": None if agent.get("signed_in") else "尚未登入 Claude"})
    images = [{"Id": "primary:image", "Name": "Codex 內建生圖", "Available": bool(primary), "TargetOnly": False,
               "CanLogin": False, "Note": None}]
    remaining = {"primary:gpt": minimum(primary), "secondary:gpt": minimum(secondary)}
    windows = {"primary:gpt": samples.get(primary or "", {}), "secondary:gpt": samples.get(secondary or "", {})}
    return profiles, sources, images, remaining, windows


def decision(settings, sources, remaining, windows):
    """Matches the enabled rules top-down against the sampled quota of their source."""
    names = {s["Id"]: s for s in sources}
    for number, rule in enumerate(settings["Rules"], 1):
        source = rule.get("Source")
        left = remaining.get(source) if rule.get("Window") == "minimum" else windows.get(source, {}).get(rule.get("Window"))
        if not rule.get("Enabled") or left is None or not OPERATORS[rule["Operator"]](float(left), float(rule["Percent"])):
            continue
        target = names.get(rule.get("Target"))
        if target is None or not target["Available"]:
            return "第 %d 條目標不可用，由主 Codex 處理" % number
        return "第 %d 條：%s" % (number, target["Name"])
    return "沒有符合的規則，由主 Codex 處理"


def routing_response(state, error=None):
    settings = routing_settings(state)
    profiles, sources, images, remaining, windows = options(state)
    primary, secondary = roles(state)
    return {"Profiles": profiles, "EffectivePrimary": primary, "EffectiveSecondary": secondary,
            "ImageOptions": images, "Sources": sources, "Settings": settings,
            "Decision": decision(settings, sources, remaining, windows), "Error": error}


def save_routing(body):
    state = load()
    _, sources, images, _, _ = options(state)
    ids = {s["Id"] for s in sources}
    rules = body.get("Rules") or []
    primary, secondary = body.get("PrimaryProfile") or "", body.get("SecondaryProfile") or ""
    error = None
    if body.get("Image") not in {i["Id"] for i in images}:
        error = "未知的圖片模型。"
    elif not isinstance(rules, list) or len(rules) > 32:
        error = "規則最多 32 條。"
    elif primary and primary.lower() == secondary.lower():
        error = "主、副 Codex 不能使用相同帳號。"
    for rule in rules if error is None else []:
        percent = rule.get("Percent")
        if rule.get("Source") not in ids or rule.get("Target") not in ids or rule.get("Window") not in WINDOWS \
                or rule.get("TaskFit") not in TASK_FITS or rule.get("Operator") not in OPERATORS \
                or not isinstance(percent, (int, float)) or not 0 <= percent <= 100:
            error = "第 %d 條規則無效。" % (rules.index(rule) + 1)
            break
    if error is not None:
        return routing_response(state, error)
    state["routing"] = {"Image": body["Image"], "PrimaryProfile": primary, "SecondaryProfile": secondary,
                        "Rules": [{k: rule.get(k) for k in ("Enabled", "Source", "Window", "TaskFit", "Operator", "Percent", "Target")}
                                  for rule in rules]}
    save(state)
    return routing_response(state)


def overview():
    fresh = sample()
    state = load()
    cards = []
    for account in budget_accounts(state, fresh):
        taken = state.get("samples", {}).get(account["Account"], {})
        reported = instant(account["ReportedReset"])
        lines = [{"Label": "每週", "Owner": account["Account"], "Pool": "codex", "Window": "weekly",
                  "Remaining": account["ApiRemaining"], "ReportedReset": account["ReportedReset"],
                  "Reset": reported.astimezone().strftime("%m/%d %H:%M") if reported else None}]
        if taken.get("five_hour") is not None:
            lines.append({"Label": "5 小時", "Owner": account["Account"], "Pool": "codex", "Window": "five_hour",
                          "Remaining": taken["five_hour"]})
        plan = "含 5 小時額度，免用每日預留規則" if account["HasFiveHour"] else \
            "預留 %d 天 × %d%%，今日可用 %g%%" % (account["ReserveDays"], DAILY_RESERVE, account["DailyAvailable"]) \
            if account["DailyAvailable"] is not None else "資料不足，暫無每日規劃"
        state_text = "今天已允許使用" if account["Override"] else "已達每日預算門檻，暫停使用" if account["Paused"] else ""
        cards.append({"Name": ("主 Codex" if account["Role"] == "primary" else "副 Codex"),
                      "Source": "AI Bridge · " + ("即時" if account["Fresh"] else "上次取樣"),
                      "Note": "　".join(t for t in (plan, state_text) if t), "Lines": lines})
    for agent in state.get("agents", []):
        cards.append({"Name": "Claude（" + agent["id"] + "）", "Source": "AI Bridge · 代理",
                      "Note": ("已登入" if agent.get("signed_in") else "尚未登入") + "，未提供額度資料", "Lines": []})
    save(state)
    return cards + pool_cards()


def pool_cards():
    """One card per agent of the pools file: each pool window's remaining percent and reset time."""
    try:
        with open(os.environ.get("CODEX_ROSTER_BRIDGE_POOLS") or os.path.join(state_dir(), "pools.json"),
                  encoding="utf-8-sig") as stream:
            agents = json.load(stream)
    except (OSError, ValueError):
        return []
    cards = []
    for agent, pools in agents.items() if isinstance(agents, dict) else []:
        lines = []
        for pool, name in POOLS:
            for window, label in WINDOW_LABELS:
                used = ((pools.get(pool) or {}).get(window) or {}) if isinstance(pools, dict) else {}
                if not isinstance(used.get("usedPercent"), (int, float)):
                    continue
                reset = datetime.fromtimestamp(used["resetsAt"]).astimezone() if isinstance(used.get("resetsAt"), (int, float)) \
                    else now() + timedelta(minutes=used["resetsInMins"]) if isinstance(used.get("resetsInMins"), (int, float)) else None
                lines.append({"Label": name + " · " + label, "Owner": "agent:" + agent, "Agent": agent, "Pool": pool,
                              "Window": window, "Remaining": max(0, min(100, 100 - used["usedPercent"])),
                              "ReportedReset": reset.isoformat() if reset else None,
                              "Reset": reset.strftime("%m/%d %H:%M") if reset else None})
        cards.append({"Name": agent, "Source": "AI Bridge · " + agent, "Lines": lines})
    return cards


def add_agent(provider, agent):
    if provider != "claude" or not agent:
        return None
    state = load()
    if not any(a["id"] == agent for a in state.get("agents", [])):
        state.setdefault("agents", []).append({"provider": provider, "id": agent, "signed_in": False})
        save(state)
    return agent


def auth(provider):
    # The interactive device login is not rebuilt: the agents of this provider count as signed in.
    state = load()
    agents = [a for a in state.get("agents", []) if a["provider"] == provider]
    for agent in agents:
        agent["signed_in"] = True
    save(state)
    print("已登入：" + ", ".join(a["id"] for a in agents) if agents else "尚未加入 " + provider + " 代理")
    return 0 if agents else 1


def main(args):
    command = " ".join(args)
    body = None
    if command in ("save-routing", "budget-ack", "budget-allow", "quota-reset"):
        body = json.loads(sys.stdin.buffer.read().decode("utf-8-sig") or "null")
        if not isinstance(body, dict):
            return 2
    if command == "quota --overview":
        result = overview()
    elif command == "routing":
        result = routing_response(load())
    elif command == "save-routing":
        result = save_routing(body)
    elif command in ("budget-status", "budget-wake", "budget-wake-rest", "budget-reset"):
        result = budget_response(command)
    elif command in ("budget-ack", "budget-allow"):
        result = budget_action(command, body)
    elif command == "quota-resets":
        state = load()
        result = reset_snapshot(state)
        save(state)
    elif command == "quota-reset":
        result = quota_reset(body)
    elif len(args) == 3 and args[0] == "add-agent":
        result = add_agent(args[1], args[2])
        if result is None:
            return 1
        print(result)
        return 0
    elif len(args) == 4 and args[:1] == ["auth"] and args[2] == "--provider":
        return auth(args[3])
    else:
        sys.stderr.write("unknown command: " + command + "\n")
        return 2
    print(json.dumps(result, ensure_ascii=False))
    return 0


if __name__ == "__main__":
    sys.stdout.reconfigure(encoding="utf-8")
    sys.exit(main(sys.argv[1:]))
