-- Custom callsMinID query for the PostgreSQL stand-in: NULL when no call is newer.
SELECT MIN(callid) FROM statcallend WHERE stamp > ?
