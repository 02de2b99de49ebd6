#!/bin/sh
# Stand-in for the product's own programs, which the installer starts: its setup executable, the uninstaller the
# setup registers, the installer's own setup, the product executable (Common/ELREVIA.exe), the package manager
# (Common/PackageManagerCLI.exe, Common/PackageManager.exe) and the plug-in cache tool (Common/IPMCLI.exe).
# One script; what it does is chosen by its own file name, and it does the real work from the arguments the
# installer passes. The registry is the registry stand-in's folder ($ELREVIA_REGISTRY, default ~/.registry).
# A Python program started by sh, which opens the file at once: the installer may delete a started setup's file
# right away (its temporary folder is cleared when it ends, where Windows would keep a running program's file).
"exec" "python3" "-" "$0" "$@" < "$0"
import json
import os
import re
import shutil
import sqlite3
import sys
import uuid
import xml.etree.ElementTree as ET
import zipfile
from datetime import datetime

UNINSTALL = ["SOFTWARE", "Microsoft", "Windows", "CurrentVersion", "Uninstall"]
PUBLISHER = "ELREVIA GmbH"
INSTALLER = "Lanrovel PLC Designer Installer"
PACKAGE_MANAGER_PLUGIN = "90d7f9d2-27c9-4789-8250-6c18262b4a0e"
ENGINE_PLUGIN = "d4407f2e-9379-4c1b-8884-bba7a5e8185f"
PLUGINS = "Components/Component/Items/PlugIn"
METADATA_STEMS = {"manifest", "certificate", "tsa", "timestamp", "license", "info", "thirdpartylicenses",
                  "releasenotes", "teasernotes"}
NEWER = re.compile(r"^(?P<key>(?P<product>\D*?)(?P<bit> 64)? (?P<gen>\d{4}))(?:\.(?P<patch>\d+))?(?:\.(?P<hotfix>\d+))?"
                   r"(?: Build (?P<build>\d+))?(?: .*)?$")
OLDER = re.compile(r"^(?P<key>(?P<product>\D*?)(?P<bit> 64)? (?P<gen>\d+\.\d+\.-?\d+))\.(?P<update>\d+)"
                   r"(?: Build (?P<build>\d+))?(?: .*)?$")
SCHEMA = """
CREATE TABLE IF NOT EXISTS PACKAGE_INSTALLATIONS (key INTEGER PRIMARY KEY, cached_id TEXT, cached_string_id TEXT,
    cached_version TEXT, cached_name INTEGER, cached_vendor INTEGER, cached_copyright INTEGER, cached_description INTEGER,
    cached_required_installer_version TEXT, timestamp TEXT, package_file TEXT);
CREATE TABLE IF NOT EXISTS STRINGS (key INTEGER PRIMARY KEY, text TEXT);
CREATE TABLE IF NOT EXISTS LOCALIZED_STRINGS (key INTEGER PRIMARY KEY, string_key INTEGER, culture TEXT, text TEXT);
CREATE TABLE IF NOT EXISTS PACKAGE_HIDE (key INTEGER PRIMARY KEY, hide_in_ui TEXT);
CREATE TABLE IF NOT EXISTS PACKAGE_COMPATIBILITY_INFO (key INTEGER PRIMARY KEY, Tags TEXT, languagemodelversion TEXT);
CREATE TABLE IF NOT EXISTS PACKAGE_REFERENCES (key INTEGER PRIMARY KEY, referencing_package_key INTEGER,
    referenced_package_string_id TEXT, reference_optional INTEGER);
CREATE TABLE IF NOT EXISTS PACKAGE_REFERENCES_CONSTRAINTS (key INTEGER PRIMARY KEY, referencing_package_reference_key INTEGER,
    reference_minimum_version TEXT, reference_maximum_version TEXT);
CREATE TABLE IF NOT EXISTS LOGS (package_installation_key INTEGER PRIMARY KEY, log_file TEXT);
"""


# Started by sh, the program is read from standard input, which stays readable when the file is gone.
STARTED_BY_SH = sys.argv[0] == "-"
SELF = sys.argv.pop(1) if STARTED_BY_SH else sys.argv[0]
SOURCE = os.pread(0, 1 << 20, 0) if STARTED_BY_SH else open(SELF, "rb").read()


class Failure(Exception):
    pass


def fail(message):
    raise Failure(message)


# ---- registry --------------------------------------------------------------------------------------------------

def uninstall_root(bit):
    root = os.environ.get("ELREVIA_REGISTRY") or os.path.join(os.path.expanduser("~"), ".registry")
    return os.path.join(root, "HKEY_LOCAL_MACHINE", "Registry64" if bit == 64 else "Registry32", *UNINSTALL)


def entries():
    """Yields (folder, values) of every Uninstall entry in both views."""
    for bit in (32, 64):
        root = uninstall_root(bit)
        for name in sorted(os.listdir(root)) if os.path.isdir(root) else []:
            file = os.path.join(root, name, "values.json")
            if os.path.isfile(file):
                with open(file, encoding="utf-8") as f:
                    yield os.path.join(root, name), json.load(f)


def write_entry(folder, values):
    os.makedirs(folder, exist_ok=True)
    with open(os.path.join(folder, "values.json"), "w", encoding="utf-8") as f:
        json.dump(values, f)


def new_entry(bit):
    return os.path.join(uninstall_root(bit), "{" + str(uuid.uuid4()).upper() + "}")


# ---- setup, uninstaller and product ----------------------------------------------------------------------------

def parse_setup_name(name):
    """The setup's id from its file name, which the installer makes from the id: "ELREVIA 64 2024.1 Build 100"."""
    match = NEWER.match(name) or OLDER.match(name)
    if not match:
        return None
    parts = match.groupdict()
    if "update" in parts:
        parts["patch"], parts["hotfix"] = int(parts["update"]) // 10, int(parts["update"]) % 10
    setup = {"name": name, "key": parts["key"], "product": parts["product"], "bit": 64 if parts["bit"] else 32,
             "generation": parts["gen"], "patch": int(parts["patch"] or 0), "hotfix": int(parts["hotfix"] or 0),
             "build": int(parts["build"] or 0)}
    setup["version"] = (f"{setup['generation']}.{setup['patch']}.{setup['hotfix']}.{setup['build']}" if "update" not in parts
                        else f"{setup['generation']}.{parts['update']}")
    return setup


def parse_msi_arguments(args):
    """/s, /v/qn, /v"NAME=\"value\"" (NAME="value" after the process's own parsing), /v"/l*v \"log\"" and /x {id}."""
    properties, log = {}, None
    values = iter(args)
    for arg in values:
        if arg == "/v":
            arg = "/v" + next(values, "")
        if arg in ("/s", "/qn", "/v/qn"):
            continue
        if arg.startswith("/v/l*v"):
            log = arg[len("/v/l*v"):].strip().strip('"')
        elif arg.startswith("/v") and "=" in arg:
            name, value = arg[2:].split("=", 1)
            properties[name.strip().upper()] = value.strip().strip('"')
        elif arg.lower().startswith("/x"):
            properties["PRODUCTCODE"] = arg[2:] or next(values, "")
        else:
            fail(f"Unknown argument: {arg}")
    return properties, log


def copy_self(target):
    os.makedirs(os.path.dirname(target), exist_ok=True)
    with open(target, "wb") as f:
        f.write(SOURCE)
    os.chmod(target, 0o755)


def lay_out_folder(folder):
    """The folders of an installation's root or additional folder, with its empty PackageDB."""
    for sub in ("PlugIns", "Profiles", os.path.join("PackageDB", "FileStorage")):
        os.makedirs(os.path.join(folder, sub), exist_ok=True)
    open_db(folder).close()


def setup_product(setup, properties, log):
    location = properties.get("INSTALLDIR")
    if not location:
        fail("No INSTALLDIR given: the setup needs the folder to install into.")
    modular = tuple(int(part) for part in setup["generation"].split(".")) >= (3, 5, 17)
    additional = properties.get("ADDITIONALFOLDER", "").strip() if modular else ""

    # A modular product of the same generation is installed once; a second setup adds an additional folder to it.
    folder, values = next(((f, v) for f, v in entries() if v.get("Publisher") == PUBLISHER
                           and (parse_setup_name(v.get("DisplayName", "")) or {}).get("key") == setup["key"]), (None, None))
    if folder is None or not modular:
        folder, values = new_entry(setup["bit"]), {"Publisher": PUBLISHER, "InstallLocation": os.path.abspath(location)}
    elif values["DisplayName"] != setup["name"]:
        fail(f"{values['DisplayName']} is installed in {values['InstallLocation']}: another version of its generation is not set up beside it.")
    elif not additional:
        fail(f"{setup['key']} is installed in {values['InstallLocation']}: name an ADDITIONALFOLDER to add.")
    location = values["InstallLocation"]
    root = os.path.join(location, "ELREVIA")
    if additional and os.path.isdir(os.path.join(root, "AdditionalFolders", additional)):
        fail(f"The additional folder {additional} exists already.")

    for program in ("ELREVIA.exe", "PackageManagerCLI.exe", "PackageManager.exe", "IPMCLI.exe"):
        copy_self(os.path.join(root, "Common", program))
    copy_self(os.path.join(location, "uninstall.exe"))
    lay_out_folder(root)
    # The package manager's version is the version of its plug-in's folder; the engine plug-in sits beside it.
    for guid, file in ((PACKAGE_MANAGER_PLUGIN, "PackageManagement.plugin.dll"), (ENGINE_PLUGIN, "Engine.plugin.dll")):
        os.makedirs(os.path.join(root, "PlugIns", guid, setup["version"]), exist_ok=True)
        open(os.path.join(root, "PlugIns", guid, setup["version"], file), "w").close()
    # The product's library repository, outside the root, and where the product finds it.
    repositories = os.path.join(location, "Repositories")
    os.makedirs(os.path.join(repositories, "System"), exist_ok=True)
    with open(os.path.join(repositories, "System", "Standard.library"), "w", encoding="utf-8") as f:
        f.write(setup["name"] + "\n")
    os.makedirs(os.path.join(root, "Settings"), exist_ok=True)
    with open(os.path.join(root, "Settings", "RepositoryLocations.ini"), "w", encoding="utf-8") as f:
        f.write(f"[Configuration]\nRepositoryRoot={repositories}{os.sep}\n[Locations]\nSystem={os.path.join(repositories, 'System')}\n")
    profile = os.path.join(root, "Profiles", setup["name"] + ".profile.xml")
    if not os.path.exists(profile):
        ET.ElementTree(ET.Element("Profile")).write(profile, encoding="utf-8")
    write_plugin_cache(root, setup["bit"])
    if additional:
        lay_out_folder(os.path.join(root, "AdditionalFolders", additional))
        write_plugin_cache(os.path.join(root, "AdditionalFolders", additional), setup["bit"])

    values.update({"DisplayName": setup["name"], "DisplayVersion": setup["version"],
                   "UninstallString": f'"{os.path.join(location, "uninstall.exe")}" /x {os.path.basename(folder)}'})
    write_entry(folder, values)
    if log:
        with open(log, "a", encoding="utf-8") as f:
            f.write(f"Installed {setup['name']} into {location} {json.dumps(properties)}\n")


def setup_installer(setup):
    """The installer's own setup: its Uninstall entry holds the version the installer compares with its channel."""
    generation = int(setup["generation"].split(".")[0])
    folder = next((f for f, v in entries() if v.get("DisplayName") == INSTALLER and v.get("Publisher") == PUBLISHER),
                  new_entry(setup["bit"]))
    write_entry(folder, {"Publisher": PUBLISHER, "DisplayName": INSTALLER,
                         "Version": generation << 24 | setup["patch"] << 16 | setup["hotfix"],
                         "DisplayVersion": f"{generation}.{setup['patch']}.{setup['hotfix']}.{setup['build']}"})


def uninstall(properties):
    code = properties.get("PRODUCTCODE", "").lower()
    folder, values = next(((f, v) for f, v in entries() if os.path.basename(f).lower() == code), (None, None))
    if folder is None:
        fail(f"No installation {code} is registered.")
    shutil.rmtree(values["InstallLocation"], ignore_errors=True)
    shutil.rmtree(folder)


def start_product(args):
    """Common/ELREVIA.exe: records each start (working folder and arguments) in starts.log beside itself."""
    with open(os.path.join(os.path.dirname(os.path.abspath(SELF)), "starts.log"), "a", encoding="utf-8") as f:
        f.write(json.dumps({"cwd": os.getcwd(), "args": args}) + "\n")


# ---- package manager -------------------------------------------------------------------------------------------

def open_db(folder):
    os.makedirs(os.path.join(folder, "PackageDB", "FileStorage"), exist_ok=True)
    db = sqlite3.connect(os.path.join(folder, "PackageDB", "PackageDB"))
    db.executescript(SCHEMA)
    return db


def read_package(path):
    """(manifest root, content entry names) of a .package file; a broken file is a failure."""
    try:
        with zipfile.ZipFile(path) as package:
            names = package.namelist()
            manifest = ET.fromstring(package.read(next(n for n in names if n.lower() == "manifest.xml")))
    except (OSError, zipfile.BadZipFile, StopIteration, ET.ParseError) as e:
        fail(f"{path} is no readable package: {e}")
    general = manifest.find("General")
    if manifest.tag != "Package" or general is None or not general.findtext("Version"):
        fail(f"{path} holds no package manifest with General/Version.")
    content = [n for n in names if not n.endswith("/") and not (
        "/" not in n and "." in n and n[:n.index(".")].lower() in METADATA_STEMS)]
    return manifest, content


def installed_packages(folder):
    """(manifest, content) of each package installed in the root or additional folder."""
    db = open_db(folder)
    rows = db.execute("SELECT package_file FROM PACKAGE_INSTALLATIONS").fetchall()
    db.close()
    storage = os.path.join(folder, "PackageDB", "FileStorage")
    return [read_package(os.path.join(storage, file)) for file, in rows if os.path.exists(os.path.join(storage, file))]


def move_out(folder, entry, target=None):
    """Removes a package's file from the folder (or moves it to the same place in target), and folders left empty."""
    path = os.path.join(folder, *entry.split("/"))
    if os.path.exists(path):
        if target:
            os.makedirs(os.path.dirname(os.path.join(target, *entry.split("/"))), exist_ok=True)
            shutil.move(path, os.path.join(target, *entry.split("/")))
        else:
            os.remove(path)
    parent = os.path.dirname(path)
    while parent != folder and os.path.isdir(parent) and not os.listdir(parent):
        os.rmdir(parent)
        parent = os.path.dirname(parent)


def text(manifest, element):
    """A manifest text; "$x" is the neutral text of String x."""
    value = (element.text or "").strip() if element is not None else ""
    if value.startswith("$"):
        string = next((s for s in manifest.iter("String") if s.get("Id") == value[1:]), None)
        value = (string.findtext("Neutral") or "").strip() if string is not None else value
    return value


class PackageManager:
    def __init__(self, options):
        self.options = options
        self.root = os.path.dirname(os.path.dirname(os.path.abspath(SELF)))
        self.folder = options.get("additionalfolder") or self.root
        self.progress = options.get("progressFile")

    def report(self, line):
        if self.progress:
            with open(self.progress, "a", encoding="utf-8") as f:
                f.write(line + "\n")

    def cancelled(self):
        cancel = self.options.get("cancelFile")
        if cancel and os.path.exists(cancel):
            with open(cancel, encoding="utf-8") as f:
                return f.read().strip() == "CANCEL"
        return False

    def profile_file(self):
        """The profile the installer names, in this folder's Profiles (copied from the root's if it has none)."""
        name = self.options.get("profile") or ""
        own = os.path.join(self.folder, "Profiles", name + ".profile.xml")
        if not os.path.exists(own):
            essentials = os.path.join(self.root, "Profiles", name + ".profile.xml")
            os.makedirs(os.path.dirname(own), exist_ok=True)
            shutil.copyfile(essentials, own) if os.path.exists(essentials) else \
                ET.ElementTree(ET.Element("Profile")).write(own, encoding="utf-8")
        return own

    def update_profile(self, manifest, add):
        """Adds the package's plug-ins to the profile (newest version), or drops them."""
        file = self.profile_file()
        profile = ET.parse(file)
        for plugin in manifest.findall(PLUGINS):
            guid = (plugin.get("GUID") or "").lower()
            existing = [p for p in profile.getroot().findall("PlugIn") if (p.get("Guid") or "").lower() == guid]
            if add and not existing:
                ET.SubElement(profile.getroot(), "PlugIn", Guid=guid, Constraint="Newest")
            elif not add and not self.plugin_installed(guid):
                for p in existing:
                    profile.getroot().remove(p)
        profile.write(file, encoding="utf-8")

    def plugin_installed(self, guid):
        return any((p.get("GUID") or "").lower() == guid for manifest, _ in installed_packages(self.folder)
                   for p in manifest.findall(PLUGINS))

    def install(self, path, report_path=False):
        """report_path: the start line names the file (--installAll; with --install the installer names it itself)."""
        if self.cancelled():
            fail("Cancelled.")
        manifest, content = read_package(path)
        general = manifest.find("General")
        package_id, id2, version = (general.findtext("Id") or "").strip().lower(), (general.findtext("Id2") or "").strip(), \
            general.findtext("Version").strip()
        name = text(manifest, general.find("Name")) or id2 or package_id
        self.report(f"I{path if report_path else name}")
        db = open_db(self.folder)
        for key, in db.execute("SELECT key FROM PACKAGE_INSTALLATIONS WHERE lower(cached_id) = ? OR "
                               "(cached_string_id = ? AND ? <> '')", (package_id, id2, id2)).fetchall():
            self.remove(db, key)
        with zipfile.ZipFile(path) as package:
            for number, entry in enumerate(content, 1):
                target = os.path.join(self.folder, *entry.split("/"))
                os.makedirs(os.path.dirname(target), exist_ok=True)
                with package.open(entry) as source, open(target, "wb") as f:
                    shutil.copyfileobj(source, f)
                self.report(f"M{name};{entry};{number};{len(content)}")
        stored = f"{package_id or id2}_{version}.package"
        shutil.copyfile(path, os.path.join(self.folder, "PackageDB", "FileStorage", stored))

        def string(value):
            return db.execute("INSERT INTO STRINGS (text) VALUES (?)", (value,)).lastrowid
        key = db.execute(
            "INSERT INTO PACKAGE_INSTALLATIONS (cached_id, cached_string_id, cached_version, cached_name, cached_vendor, "
            "cached_copyright, cached_description, cached_required_installer_version, timestamp, package_file) "
            "VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?, ?)",
            (package_id or None, id2 or None, version, string(name), string(text(manifest, general.find("Vendor"))),
             string(text(manifest, general.find("Copyright"))), string(text(manifest, general.find("Description"))),
             (general.findtext("RequiredInstallerVersion") or "").strip(), datetime.now().isoformat(timespec="seconds"),
             stored)).lastrowid
        db.execute("INSERT INTO PACKAGE_HIDE (key, hide_in_ui) VALUES (?, ?)", (key, str("hideInUI" in self.options)))
        db.execute("INSERT INTO PACKAGE_COMPATIBILITY_INFO (key, Tags, languagemodelversion) VALUES (?, ?, ?)",
                   (key, ";".join(t.text.strip() for t in general.iter("Tag") if t.text),
                    (general.findtext("LanguageModelVersion") or "").strip()))
        for reference in manifest.iter("Reference"):
            target = (reference.findtext("Id2") or reference.findtext("Id") or "").strip()
            ref = db.execute("INSERT INTO PACKAGE_REFERENCES (referencing_package_key, referenced_package_string_id, "
                             "reference_optional) VALUES (?, ?, ?)",
                             (key, target, int((reference.findtext("Optional") or "").strip().lower() == "true"))).lastrowid
            db.execute("INSERT INTO PACKAGE_REFERENCES_CONSTRAINTS (key, referencing_package_reference_key, "
                       "reference_minimum_version, reference_maximum_version) VALUES (?, ?, ?, ?)",
                       (ref, ref, (reference.findtext("MinimumVersion") or "").strip(),
                        (reference.findtext("MaximumVersion") or "").strip()))
        log = stored[:-len(".package")] + ".log"
        with open(os.path.join(self.folder, "PackageDB", "FileStorage", log), "w", encoding="utf-8") as f:
            f.write(f"Installed {name} {version} from {path}: {len(content)} files\n")
        db.execute("INSERT INTO LOGS (package_installation_key, log_file) VALUES (?, ?)", (key, log))
        db.commit()
        db.close()
        self.update_profile(manifest, True)
        self.report(f"C{name};1;1")

    def remove(self, db, key):
        """Removes an installed package's files and rows."""
        file, = db.execute("SELECT package_file FROM PACKAGE_INSTALLATIONS WHERE key = ?", (key,)).fetchone()
        stored = os.path.join(self.folder, "PackageDB", "FileStorage", file)
        manifest = None
        if os.path.exists(stored):
            manifest, content = read_package(stored)
            for entry in content:
                move_out(self.folder, entry)
            os.remove(stored)
        log = os.path.join(self.folder, "PackageDB", "FileStorage", file[:-len(".package")] + ".log")
        if os.path.exists(log):
            os.remove(log)
        for table, column in (("PACKAGE_REFERENCES_CONSTRAINTS", "referencing_package_reference_key IN (SELECT key FROM "
                               "PACKAGE_REFERENCES WHERE referencing_package_key = ?)"),
                              ("PACKAGE_REFERENCES", "referencing_package_key = ?"), ("PACKAGE_HIDE", "key = ?"),
                              ("PACKAGE_COMPATIBILITY_INFO", "key = ?"), ("LOGS", "package_installation_key = ?"),
                              ("STRINGS", "key IN (SELECT cached_name FROM PACKAGE_INSTALLATIONS WHERE key = ?1 UNION "
                               "SELECT cached_vendor FROM PACKAGE_INSTALLATIONS WHERE key = ?1 UNION SELECT cached_copyright "
                               "FROM PACKAGE_INSTALLATIONS WHERE key = ?1 UNION SELECT cached_description FROM "
                               "PACKAGE_INSTALLATIONS WHERE key = ?1)"),
                              ("PACKAGE_INSTALLATIONS", "key = ?")):
            db.execute(f"DELETE FROM {table} WHERE {column}", (key,))
        db.commit()
        if manifest is not None:
            self.update_profile(manifest, False)

    def uninstall(self, ids):
        """ids: "id;version|id;version"; every one must be installed."""
        db = open_db(self.folder)
        for item in [i for i in ids.split("|") if i.strip()]:
            package_id, _, version = item.partition(";")
            row = db.execute("SELECT key FROM PACKAGE_INSTALLATIONS WHERE (lower(cached_id) = lower(?) OR cached_string_id = ?)"
                             " AND (? = '' OR cached_version = ?)", (package_id, package_id, version, version)).fetchone()
            if row is None:
                db.close()
                fail(f"The package {package_id} {version} is not installed.")
            self.remove(db, row[0])
        db.close()

    def uninstall_all(self):
        db = open_db(self.folder)
        for key, in db.execute("SELECT key FROM PACKAGE_INSTALLATIONS").fetchall():
            self.remove(db, key)
        db.close()

    def install_all(self, directory):
        """Every .package of the folder, the referenced ones before those that reference them."""
        packages = {}
        for file in sorted(os.listdir(directory)):
            if file.lower().endswith(".package"):
                manifest, _ = read_package(os.path.join(directory, file))
                general = manifest.find("General")
                packages[file] = ({(general.findtext("Id") or "").strip().lower(), (general.findtext("Id2") or "").strip().lower()} - {""},
                                  {(r.findtext("Id2") or r.findtext("Id") or "").strip().lower() for r in manifest.iter("Reference")})
        done = set()

        def visit(file, path):
            if file in done or file in path:
                return
            for other, (keys, _) in packages.items():
                if keys & packages[file][1]:
                    visit(other, path | {file})
            done.add(file)
            self.install(os.path.join(directory, file), True)
        for file in packages:
            visit(file, set())

    def migrate(self, target):
        """Moves the installed packages of the root into a new additional folder."""
        lay_out_folder(target)
        for name in os.listdir(os.path.join(self.root, "Profiles")):
            shutil.copyfile(os.path.join(self.root, "Profiles", name), os.path.join(target, "Profiles", name))
        db = open_db(self.root)
        storage = os.path.join(self.root, "PackageDB", "FileStorage")
        for file, in db.execute("SELECT package_file FROM PACKAGE_INSTALLATIONS").fetchall():
            if os.path.exists(os.path.join(storage, file)):
                for entry in read_package(os.path.join(storage, file))[1]:
                    move_out(self.root, entry, target)
        db.close()
        shutil.rmtree(os.path.join(target, "PackageDB"))
        shutil.move(os.path.join(self.root, "PackageDB"), os.path.join(target, "PackageDB"))
        lay_out_folder(self.root)


def package_manager(args):
    options = {}
    for arg in args:
        name, _, value = arg.lstrip("-").partition("=")
        options[name] = value.strip('"')
    manager = PackageManager(options)
    try:
        if "install" in options:
            manager.install(options["install"])
        elif "installAll" in options:
            manager.install_all(options["installAll"])
        elif "uninstall" in options:
            manager.uninstall(options["uninstall"])
        elif "uninstallAll" in options:
            manager.uninstall_all()
        elif "migrateToAdditionalFolder" in options:
            manager.migrate(options["migrateToAdditionalFolder"])
        else:
            fail("Nothing to do: give --install, --installAll, --uninstall, --uninstallAll or --migrateToAdditionalFolder.")
    except Failure as e:
        manager.report(f"E{e}")
        raise
    finally:
        # The plug-ins changed: the caches of the root and of the folder worked on are rebuilt.
        for folder in {manager.root, manager.folder, options.get("migrateToAdditionalFolder") or manager.root}:
            if os.path.isdir(os.path.join(folder, "PlugIns")):
                write_plugin_cache(folder, product_bit(manager.root))


# ---- plug-in cache ---------------------------------------------------------------------------------------------

def int32(value):
    value &= 0xFFFFFFFF
    return value - (1 << 32) if value & 0x80000000 else value


def legacy_hash(text_, bit):
    """The string hash the installer names plug-in cache files with (the 32- or 64-bit form)."""
    data = text_.encode("utf-16-le") + b"\0\0"
    if bit == 64:
        r1 = r2 = 0x1505
        offset = 0
        while True:
            value = int.from_bytes(data[offset:offset + 2], "little")
            if value == 0:
                break
            r1 = int32(((r1 << 5) + r1) ^ value)
            value = int.from_bytes(data[offset + 2:offset + 4], "little")
            if value == 0:
                break
            r2 = int32(((r2 << 5) + r2) ^ value)
            offset += 4
    else:
        r1 = r2 = 0x15051505
        offset, length = 0, len(text_)
        while length > 0:
            value = int.from_bytes(data[offset:offset + 4], "little", signed=True)
            r1 = int32(((r1 << 5) + r1 + (r1 >> 27)) ^ value)
            if length <= 2:
                break
            value = int.from_bytes(data[offset + 4:offset + 8], "little", signed=True)
            r2 = int32(((r2 << 5) + r2 + (r2 >> 27)) ^ value)
            offset += 8
            length -= 4
    return int32(r1 + r2 * 0x5D588B65)


def write_plugin_cache(folder, bit):
    """The plug-in cache of a root or additional folder, in its PlugIns folder: the plug-ins of its packages."""
    name = f"{os.path.basename(folder)}-{legacy_hash(os.path.dirname(folder).lower().replace('/', chr(92)), bit) & 0xFFFFFFFF:X}.cache"
    cache = ET.Element("PlugInCache")
    for manifest, content in installed_packages(folder):
        title = text(manifest, manifest.find("General/Name"))
        for plugin in manifest.findall(PLUGINS):
            if plugin.get("GUID") and plugin.get("Version"):
                # The plug-in's assembly: its file in PlugIns/<guid>/<version>/ of the package.
                files = [e for e in content if e.lower().startswith(f"plugins/{plugin.get('GUID').lower()}/{plugin.get('Version')}/")]
                code_base = os.path.join(folder, *files[0].split("/")) if files else os.path.join(folder, "PlugIns", plugin.get("GUID"))
                element = ET.SubElement(cache, "PlugIn", {"Title": title, "CodeBase": code_base,
                                                          "AssemblyName": os.path.splitext(os.path.basename(code_base))[0], **plugin.attrib})
                element.extend(plugin.findall("Type"))
    ET.ElementTree(cache).write(os.path.join(folder, "PlugIns", name), encoding="utf-8")


def product_bit(root):
    """The bitness of the product whose root this is: its Uninstall entry's id, or a sandbox's .addon platform."""
    if os.path.exists(os.path.join(root, ".addon")):
        with open(os.path.join(root, ".addon"), encoding="utf-8") as f:
            return 64 if json.load(f)["sdk"]["platform"] == "x64" else 32
    return next((parse_setup_name(v.get("DisplayName", "")) or {"bit": 32} for _, v in entries()
                 if os.path.join(v.get("InstallLocation", ""), "ELREVIA") == root), {"bit": 32})["bit"]


def plugin_cache(args):
    """IPMCLI.exe -rebuild, or -af:"<additional folder>": rebuilds the cache and ends with 1, as the installer expects."""
    root = os.path.dirname(os.path.dirname(os.path.abspath(SELF)))
    write_plugin_cache(root, product_bit(root))
    for arg in args:
        if arg.startswith("-af:"):
            write_plugin_cache(arg[4:].strip('"'), product_bit(root))
    return 1


def main(args):
    name = os.path.basename(SELF).lower()
    if name == "elrevia.exe":
        return start_product(args)
    if name in ("packagemanagercli.exe", "packagemanager.exe"):
        return package_manager(args)
    if name == "ipmcli.exe":
        return plugin_cache(args)
    properties, log = parse_msi_arguments(args)
    if name == "uninstall.exe":
        return uninstall(properties)
    setup = parse_setup_name(re.sub(r"\.exe$", "", os.path.basename(SELF), flags=re.IGNORECASE))
    if setup is None:
        fail(f"'{name}' names no setup: a setup's file is named after its id, e.g. 'ELREVIA 64 2024.1 Build 100.exe'.")
    if setup["product"] == INSTALLER:
        return setup_installer(setup)
    if setup["product"] not in ("ELREVIA", "ELREVIA EO"):
        fail(f"This is no setup of a known product: {setup['product']}")
    setup_product(setup, properties, log)


if __name__ == "__main__":
    try:
        sys.exit(main(sys.argv[1:]) or 0)
    except Failure as error:
        print(error, file=sys.stderr)
        print(error)
        sys.exit(2)
