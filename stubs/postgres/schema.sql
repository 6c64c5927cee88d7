-- Stand-in source database: in PostgreSQL, the tables that the built-in Genesis queries and the
-- built-in Avaya split and agent queries read, with sample rows timed relative to now(). The
-- custom queries beside this file read them.
SET client_min_messages TO warning;
DROP TABLE IF EXISTS statcallend, statcallstart, cltclients, statagenttracker, hsplit, hagent;

CREATE TABLE cltclients (cltid int PRIMARY KEY, clientnumber varchar(20), billingcode varchar(20), skill int);
CREATE TABLE statcallstart (callid int PRIMARY KEY, stamp timestamp NOT NULL);
CREATE TABLE statcallend (callid int PRIMARY KEY, stamp timestamp NOT NULL, cltid int NOT NULL, kind int NOT NULL,
    agtid int, seldisc float NOT NULL, seltalk float NOT NULL, compcode int NOT NULL);
CREATE TABLE statagenttracker (name varchar(50) NOT NULL, stamp timestamp NOT NULL, type int NOT NULL,
    value varchar(50), stationtype int NOT NULL);
CREATE TABLE hsplit (row_date date NOT NULL, starttime int NOT NULL, split int NOT NULL, abncalls int NOT NULL);
CREATE TABLE hagent (row_date date NOT NULL, starttime int NOT NULL, logid varchar(20) NOT NULL, split int NOT NULL,
    acdcalls int NOT NULL, i_acdtime int NOT NULL, ti_auxtime int NOT NULL);

INSERT INTO cltclients VALUES (1, '1001', '2001', 3), (2, '1002', 'none', 4);

-- A call every 30 minutes over the last three days; every seventh is abandoned.
INSERT INTO statcallstart SELECT i, date_trunc('minute', now()::timestamp) - i * interval '30 minutes'
    FROM generate_series(1, 144) i;
INSERT INTO statcallend SELECT callid, stamp + interval '5 minutes', 1 + callid % 2, 1, 100 + callid % 5,
    20 + callid % 40, CASE WHEN callid % 7 = 0 THEN 0 ELSE 60 + callid END, CASE WHEN callid % 7 = 0 THEN 3 ELSE 0 END
    FROM statcallstart;

-- Each agent logs in, pauses with a reason, resumes and logs out on each of the last three days.
INSERT INTO statagenttracker SELECT 'agent' || a, date_trunc('hour', now()::timestamp) - d * interval '1 day' + t * interval '1 hour',
    t + 1, CASE WHEN t = 1 THEN 'lunch' END, 0
    FROM generate_series(1, 3) a, generate_series(1, 3) d, generate_series(0, 3) t;

-- Half-hour intervals of the last two days for splits 1 and 2, each answered by two agents.
INSERT INTO hsplit SELECT CAST(t AS date), CAST(to_char(t, 'HH24MI') AS int), s, (s + CAST(to_char(t, 'HH24') AS int)) % 3
    FROM generate_series(date_trunc('day', now()::timestamp) - interval '2 days', now()::timestamp - interval '30 minutes',
        interval '30 minutes') t, generate_series(1, 2) s;
INSERT INTO hagent SELECT row_date, starttime, 'agent' || (split + a), split, a + starttime % 3, 60 * a, 10 * a
    FROM hsplit, generate_series(0, 1) a;
