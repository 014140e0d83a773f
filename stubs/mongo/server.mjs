// MongoDB server stand-in: CongoDB, a MongoDB wire-protocol server from @push.rocks/smartmongo,
// listening on 127.0.0.1:27017 (started by stubs/servers.sh).
import { CongoServer } from '@push.rocks/smartmongo/dist_ts/congodb/index.js';

await new CongoServer({ host: '127.0.0.1', port: 27017 }).start();
