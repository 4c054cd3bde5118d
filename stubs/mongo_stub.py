"""Stand-in for a MongoDB server, for the tests and the example; not a MongoDB server.
mockupdb speaks the wire protocol, mongomock keeps the collections in memory and runs the queries.
Run with Debian's python3: /usr/bin/python3 stubs/mongo_stub.py [port]  (27017 when absent, loopback only)"""
import sys
import time

import mockupdb
import mongomock
from bson.int64 import Int64

store = mongomock.MongoClient()


def cursor(r, docs):
    return r.ok(cursor={"id": Int64(0), "ns": r.namespace + "." + r.doc[r.command_name], "firstBatch": list(docs)})


def handle(r):
    name, doc = r.command_name, r.doc
    if name.lower() in ("ismaster", "hello"):
        return r.ok(ismaster=True, isWritablePrimary=True, helloOk=True, minWireVersion=0, maxWireVersion=21)
    coll = store[r.namespace][str(doc[name])]
    try:
        if name == "find":
            found = coll.find(doc.get("filter", {}), doc.get("projection")).skip(doc.get("skip", 0))
            if doc.get("sort"):
                found = found.sort(list(doc["sort"].items()))
            return cursor(r, found.limit(abs(doc.get("limit", 0))))
        if name == "insert":
            return r.ok(n=len(coll.insert_many(doc["documents"]).inserted_ids))
        if name == "update":
            done = [(coll.update_many if u.get("multi") else coll.update_one)(u["q"], u["u"]) for u in doc["updates"]]
            return r.ok(n=sum(d.matched_count for d in done), nModified=sum(d.modified_count for d in done))
        if name == "delete":
            return r.ok(n=sum((coll.delete_one if d["limit"] else coll.delete_many)(d["q"]).deleted_count for d in doc["deletes"]))
        if name == "listIndexes":
            return cursor(r, coll.list_indexes())
        if name == "createIndexes":
            for index in doc["indexes"]:
                coll.create_index(list(index.pop("key").items()), **index)
    except Exception as error:
        return r.command_err(errmsg=str(error))
    return r.ok()


server = mockupdb.MockupDB(port=int(sys.argv[1]) if len(sys.argv) > 1 else 27017)
server.autoresponds(handle)
server.run()
print("mongo stand-in listening on", server.address_string, flush=True)
while True:
    time.sleep(3600)
