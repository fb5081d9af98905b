# Stand-in for the Companion's update worker, run by Setup as `python.exe -I -B companion.py ACTION`.
# It prints one JSON object and does the real file work in the data folder, three levels above
# this package (<app folder>/setup/<id>/<package>).
import json, os, shutil, sys, uuid

package = os.path.dirname(os.path.abspath(__file__))
data = os.path.abspath(os.path.join(package, "..", "..", ".."))
releases = os.path.join(data, "releases")
backup = os.path.join(data, "backup")
program = "Grimlight Companion.exe"
kept = ("current.txt", "settings.json")


def read(folder):
    path = os.path.join(folder, "current.txt")
    return open(path).read().strip() if os.path.isfile(path) else None


def verify():
    if not os.path.isfile(os.path.join(package, program)):
        raise Exception("The package does not hold the Companion program.")
    return {}


def upgrade():
    os.makedirs(backup)
    for name in kept:
        if os.path.exists(os.path.join(data, name)):
            shutil.copy2(os.path.join(data, name), backup)
    release = os.path.join(releases, uuid.uuid4().hex)
    shutil.copytree(package, release, ignore=shutil.ignore_patterns("runtime", "companion.py"))
    with open(os.path.join(data, "current.txt"), "w") as current:
        current.write(os.path.basename(release))
    return {"release": release}


def complete_upgrade():
    previous = read(backup)
    if previous:
        shutil.rmtree(os.path.join(releases, previous), ignore_errors=True)
    shutil.rmtree(backup, ignore_errors=True)
    return {}


def rollback_upgrade():
    if os.path.isdir(backup):
        new, previous = read(data), read(backup)
        if new and new != previous:
            shutil.rmtree(os.path.join(releases, new), ignore_errors=True)
        for name in kept:
            if os.path.exists(os.path.join(backup, name)):
                shutil.copy2(os.path.join(backup, name), data)
            elif os.path.exists(os.path.join(data, name)):
                os.remove(os.path.join(data, name))
        shutil.rmtree(backup)
    current = read(data)
    return {"release": os.path.join(releases, current)} if current else {}


actions = {"verify": verify, "upgrade": upgrade, "complete-upgrade": complete_upgrade, "rollback-upgrade": rollback_upgrade}
try:
    print(json.dumps({"ok": True, "result": actions[sys.argv[1]]()}))
except Exception as error:
    print(json.dumps({"ok": False, "message": str(error)}))
    sys.exit(1)
