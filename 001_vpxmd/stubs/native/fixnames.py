#!/usr/bin/env python3
"""Turns '$' into '@' in the dynamic symbol names of an ELF64 library (GNU ld refuses '@@' in a
defined name) and rebuilds its SysV .hash table so that dlsym finds the new names."""
import struct, sys

path = sys.argv[1]
b = bytearray(open(path, 'rb').read())
shoff, = struct.unpack_from('<Q', b, 0x28)
shentsize, shnum = struct.unpack_from('<HH', b, 0x3A)
# each section header: name, type, flags, addr, offset, size, link, info, addralign, entsize
secs = [struct.unpack_from('<IIQQQQIIQQ', b, shoff + k * shentsize) for k in range(shnum)]
dynsym = next(s for s in secs if s[1] == 11)
hashtab = next(s for s in secs if s[1] == 5)
assert not any(s[1] == 0x6ffffff6 for s in secs), 'link with -Wl,--hash-style=sysv'
so, ss = secs[dynsym[6]][4], secs[dynsym[6]][5]
b[so:so + ss] = b[so:so + ss].replace(b'$', b'@')

def elf_hash(name):
    h = 0
    for c in name:
        h = ((h << 4) + c) & 0xffffffff
        g = h & 0xf0000000
        h = (h ^ (g >> 24)) & ~g & 0xffffffff
    return h

nbucket, nchain = struct.unpack_from('<II', b, hashtab[4])
buckets, chains = [0] * nbucket, [0] * nchain
for k in range(1, nchain):
    st, = struct.unpack_from('<I', b, dynsym[4] + k * 24)
    name = bytes(b[so + st:b.index(0, so + st)])
    h = elf_hash(name) % nbucket
    chains[k], buckets[h] = buckets[h], k
struct.pack_into(f'<{nbucket + nchain}I', b, hashtab[4] + 8, *buckets, *chains)
open(path, 'wb').write(b)
