#!/usr/bin/env python3
"""Stand-in for the support application's part: registers a device as Mono's registry files, under the keys
SolutionFinder reads.

Usage: python3 register_device.py [--user] SERIAL Name=Value ...
  LocalMachine Software\\HP\\HPActiveSupport\\Devices\\SERIAL under $MONO_REGISTRY_PATH (Location, ProductLineCode,
  ProductName, ProductNumber, DeviceType, NickName, IsRemoved, NickProfile, IsRemovedProfile), or with --user
  CurrentUser Software\\HP\\HPSF\\Devices\\SERIAL under $HOME/.mono/registry. Mono keeps key names in lower case.
"""
import os, sys
from xml.sax.saxutils import escape, quoteattr

args = sys.argv[1:]
if args[0] == '--user':
    key = os.path.join(os.path.expanduser('~'), '.mono', 'registry', 'CurrentUser', 'software', 'hp', 'hpsf', 'devices')
    args = args[1:]
else:
    key = os.path.join(os.environ.get('MONO_REGISTRY_PATH', '/etc/mono/registry'), 'LocalMachine', 'software', 'hp', 'hpactivesupport', 'devices')
key = os.path.join(key, args[0].lower())
os.makedirs(key, exist_ok=True)
with open(os.path.join(key, 'values.xml'), 'w') as f:
    f.write('<values>\n')
    for name, value in (pair.split('=', 1) for pair in args[1:]):
        f.write('<value name=%s type="string">%s</value>\n' % (quoteattr(name), escape(value)))
    f.write('</values>\n')
