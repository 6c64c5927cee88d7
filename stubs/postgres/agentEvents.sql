-- Custom agentEvents query for the PostgreSQL stand-in: the built-in Genesis one in PostgreSQL.
SELECT name AS employeeswitchid, stamp AS starttime, type - 1 AS kind, value AS reasoncode
FROM statagenttracker
WHERE type IN (1, 2, 3, 4) AND stamp >= ? AND stamp < ? AND stationtype IN (0, 10, 29)
